/*
 * Runs a Windows service whose background administration thread polls a configuration file and
 * rebuilds monitoring of one target server each time the file's write time changes. OnStart
 * launches AdministerTargetServer. Each pass rereads the log settings and calls ReadServerConfig,
 * and only when that reports a change are the old checkers cleared and new ones built and started
 * by SetServerAndStartServerChecked. The first successful read also starts a data receiver on the
 * first target server's port and reports any pending reboot recovery. Per-server state lives in
 * three Hashtables keyed by one integer id, and each id gets a thread running StartServerChecked
 * that waits on that server's fault event. OnStop and OnShutdown set a stop event and wait for the
 * thread to set its end event.
 */
using System;
using System.Collections;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Configuration;
using ZennoTo.WatchdogService.Global;
using ZennoTo.WatchdogService.DataTransfer;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.WatchdogService.Recoveries;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.MonitoringManager.Actions;
using ZennoTo.MonitoringManager.Recoveries;

namespace WatchdogPassiveService
{
	/// <summary>
	/// Holds the administration thread, its stop/end event handshake, the parsed configuration and
	/// the per-server tables the thread rebuilds; these fields are touched both from that thread
	/// and from the service control callbacks.
	/// </summary>
	public class WatchdogPassiveService : System.ServiceProcess.ServiceBase
	{
		//ADM
		System.Threading.Thread m_threadTSAdmin;
		/// <summary>
		/// True from OnStart until the thread is stopped, aborted or fails; OnStop and OnShutdown
		/// wait for the thread only while it is true.
		/// </summary>
		bool m_threadTSAdminAlive;
		/// <summary>
		/// Set by OnStop or OnShutdown; AdministerTargetServer waits on it between polls, so
		/// setting it both cuts the current wait short and ends the loop.
		/// </summary>
		ManualResetEvent m_eventThreadTSAdminStopRequest;
		/// <summary>
		/// Set by AdministerTargetServer after it has stopped the server checkers; the stop
		/// callbacks wait up to 5000 ms for it.
		/// </summary>
		ManualResetEvent m_eventThreadTSAdminEnd;
		//ADM
		//CONFIG
		MMServerConfiguration m_serverConfig;
		/// <summary>
		/// Write time of the configuration file at the last read; it starts at DateTime.MinValue,
		/// so the first poll sees a difference and reads the file.
		/// </summary>
		DateTime m_serverConfigLastUpdate;
		//CONFIG
		//TARGETSERVER
		Hashtable m_serverFaultEvents;
		/// <summary>
		/// Shares its keys with m_serverFaultEvents and m_serverThreads: the id a server gets in
		/// SetServerAndStartServerChecked indexes its fault event, its WSTargetServer and its
		/// thread.
		/// </summary>
		Hashtable m_servers;
		/// <summary>
		/// Threads are created here unstarted and started only after all three tables hold the
		/// server; each receives its key as the start argument.
		/// </summary>
		Hashtable m_serverThreads;
		/// <summary>
		/// Next id to hand out; reset to 0 whenever the tables are cleared.
		/// </summary>
		int m_serverId;
		/// <summary>
		/// Tells StartServerChecked threads woken by their fault event that a stop path, not a
		/// detected fault, set it, so they skip their own StopChecked.
		/// </summary>
		bool m_serverStopRequest;
		//TARGETSERVER
		//RECEIVER
		bool m_receiverTargetServerStart;
		/// <summary>
		/// Port the receiver was opened on at the first read; a later configuration with another
		/// port only produces a log message.
		/// </summary>
		int m_initialTargetServerPort;
		//RECEIVER

		public WatchdogPassiveService()
		{
			// Sets ServiceName and CanShutdown; without CanShutdown the system would not call
			// OnShutdown.
			InitializeComponent();

			//ADM
			m_threadTSAdmin = new System.Threading.Thread(AdministerTargetServer);
			// The thread is only created here; OnStart starts it, and nothing else creates a new
			// one.
			m_threadTSAdminAlive = false;
			m_eventThreadTSAdminStopRequest = new ManualResetEvent(false);
			m_eventThreadTSAdminEnd = new ManualResetEvent(false);
			//ADM
			//EVENTLOG
			WatchdogGlobal.g_log = new Log("Global\\{792AB909-5C84-4a47-9AE2-7B10175427D1}");
			// Log settings come from watchdogp_log.conf beside the executable;
			// AdministerTargetServer rereads the same file on every poll, so edits apply without a
			// restart.
			WatchdogGlobal.g_log.ReadConfig(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "watchdogp_log.conf"));
			//EVENTLOG
			//GLOBAL
			WatchdogGlobal.g_serviceActionDirection = ActionDirection.Passive;
			WatchdogGlobal.g_notifierMai = null;
			//END SHA-256
			{
				// The hash of the fixed end-of-transfer marker is computed once and kept globally
				// in two forms: 32 raw bytes, and 64 lowercase hex characters with the dashes of
				// BitConverter's "AB-CD-..." form removed, giving "abcd...".
				System.Security.Cryptography.SHA256 sha = new System.Security.Cryptography.SHA256Managed();
				WatchdogGlobal.g_bytesEOFSHA = sha.ComputeHash(System.Text.Encoding.ASCII.GetBytes("<End of Data Transfer>"));
				WatchdogGlobal.g_stringEOFSHA = BitConverter.ToString(WatchdogGlobal.g_bytesEOFSHA).ToLower().Replace("-", "");
			}
			//GLOBAL
			//CONFIG
			m_serverConfig = new MMServerConfiguration(ref WatchdogGlobal.g_log);
			// Only the file name is set; ReadServerConfig joins it with the object's FolderPath to
			// find the file.
			m_serverConfig.FileName = "passive_server.config";
			//CONFIG
			//TARGETSERVER
			m_serverFaultEvents = new Hashtable();
			m_servers = new Hashtable();
			m_serverThreads = new Hashtable();
			m_serverId = 0;
			m_serverStopRequest = false;
			//TARGETSERVER
			//RECEIVER
			m_receiverTargetServerStart = false;
			//RECEIVER
		}

		protected override void OnStart(string[] args)
		{
			//SERVICE
			WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Watchdog Passive Service START");
			WatchdogGlobal.g_log.WriteVersion();
			// A background thread cannot keep the process alive once the service has stopped.
			m_threadTSAdmin.IsBackground = true;
			m_threadTSAdmin.Start();
			// Marks the thread as running so OnStop and OnShutdown will signal it and wait.
			m_threadTSAdminAlive = true;
			m_eventThreadTSAdminStopRequest.Reset();
			m_eventThreadTSAdminEnd.Reset();
			WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread is started.", "WatchdogPassiveService::OnStart");
			//SERVICE
		}

		/// <summary>
		/// Signals the administration thread, waits up to 5 s for it to stop the checkers and
		/// finish, and aborts it if it is still alive after that; OnShutdown runs the same
		/// sequence.
		/// </summary>
		protected override void OnStop()
		{
			//SERVICE
			WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Watchdog Passive Service END REQUEST");
			// False when the thread was never started or already left through one of its exception
			// handlers, so no end event will come.
			if (m_threadTSAdminAlive)
			{
				m_eventThreadTSAdminStopRequest.Set();
				// WaitOne returns false on timeout; the thread sets the end event only after
				// StopServerChecked has returned.
				if (!m_eventThreadTSAdminEnd.WaitOne(5000))
				{
					WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread Stop Timeout", "WatchdogPassiveService::OnStop");
					// A short pause before checking IsAlive gives a thread that is just finishing
					// time to exit.
					Thread.Sleep(20);
					if (m_threadTSAdmin.IsAlive)
					{
						// Abort raises ThreadAbortException inside AdministerTargetServer, whose
						// handler logs it and clears the alive flag.
						m_threadTSAdmin.Abort();
					}
				}
				m_threadTSAdminAlive = false;
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread is stopped.", "WatchdogPassiveService::OnStop");
			}
			else
			{
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread cannot be stopped because it has not been started.", "WatchdogPassiveService::OnStop");
			}
			WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Watchdog Passive Service END");
			//SERVICE
		}

		/// <summary>
		/// Called at system shutdown because CanShutdown is set; the stop handshake is the same as
		/// in OnStop.
		/// </summary>
		protected override void OnShutdown()
		{
			//SERVICE
			WatchdogGlobal.g_log.Write((int)LogLevel.Information, "SYSTEM SHUTDOWN REQUEST");
			if (m_threadTSAdminAlive)
			{
				m_eventThreadTSAdminStopRequest.Set();
				// Same 5000 ms limit as OnStop before falling back to Abort.
				if (!m_eventThreadTSAdminEnd.WaitOne(5000))
				{
					WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread Stop Timeout", "WatchdogPassiveService::OnShutdown");
					Thread.Sleep(20);
					if (m_threadTSAdmin.IsAlive)
					{
						m_threadTSAdmin.Abort();
					}
				}
				m_threadTSAdminAlive = false;
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread is stopped.", "WatchdogPassiveService::OnShutdown");
			}
			else
			{
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Target Server Administration Thread cannot be stopped because it has not been started.", "WatchdogPassiveService::OnShutdown");
			}
			WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Watchdog Passive Service END");
			//SERVICE
		}

		/// <summary>
		/// Body of the administration thread: polls at the configured interval, rebuilds the
		/// checkers when the configuration changes, and on a stop request stops them and sets the
		/// end event.
		/// </summary>
		private void AdministerTargetServer()
		{

			try
			{
				// Each pass rereads the log configuration first, so logging changes apply even
				// when the server configuration is unchanged.
				do
				{
					//EVENTLOG
					WatchdogGlobal.g_log.ReadConfig(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "watchdogp_log.conf"));
					//EVENTLOG
					if (ReadServerConfig() && StopServerCheckedAndClear())
					{
						// Because of short-circuit evaluation, clearing runs only when
						// ReadServerConfig returned true, and building runs only when clearing
						// succeeded; a failed clear leaves the old tables in place and starts
						// nothing new.
						SetServerAndStartServerChecked();
					}
				} while (false == m_eventThreadTSAdminStopRequest.WaitOne(m_serverConfig.WatchdogService.PollingInterval, false));
				// The checkers are stopped before the end event is set, so a stop callback that
				// sees the event knows they are already stopped.
				StopServerChecked();
				m_eventThreadTSAdminEnd.Set();
			}
			catch (ThreadAbortException ae)
			{
				// Clearing the flag keeps a later stop callback from waiting for an end event that
				// this path never sets.
				m_threadTSAdminAlive = false;
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Target Server Administration Thread is aborted. : {0}", ae.ToString()), "WatchdogPassiveService::AdministerTargetServer");
			}
			catch (Exception e)
			{
				// Any other error also ends the thread for good; monitoring stays as it was until
				// the service is restarted.
				m_threadTSAdminAlive = false;
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Target Server Administration Thread Error : {0}", e.ToString()), "WatchdogPassiveService::AdministerTargetServer");
			}
		}

		/// <summary>
		/// Returns true only when the configuration file's write time differs from the stored one;
		/// it then reloads the settings, copies the watchdog endpoint into globals, starts the
		/// receiver once, and logs the settings. It returns false when the file is unchanged or on
		/// an exception.
		/// </summary>
		private bool ReadServerConfig()
		{
			try
			{
				System.IO.FileInfo fi = new System.IO.FileInfo(System.IO.Path.Combine(m_serverConfig.FolderPath, m_serverConfig.FileName));
				// Any difference, earlier or later, counts as a change, so putting back an older
				// file also triggers a reload.
				if (0 != DateTime.Compare(m_serverConfigLastUpdate, fi.LastWriteTime))
				{
					// Stored before reading, so a file that fails ReadSettings is not reread until
					// it is written again; only the outer catch clears the stored time.
					m_serverConfigLastUpdate = fi.LastWriteTime;
					try
					{
						// An error here is logged and the method goes on with whatever values the
						// object then holds, still returning true so the checkers are rebuilt.
						m_serverConfig.ReadSettings();
					}
					catch (Exception ex)
					{
						WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Error : {0}", ex.ToString()), "WatchdogPassiveService::ReadServerConfig");
					}
					WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : Watchdog Service : Name={0}, IPAddress={1}, IPAddressType={2}, Port={3}, PollingInterval={4}ms, Control={5}"
						, m_serverConfig.WatchdogService.Name
						, m_serverConfig.WatchdogService.IPAddress
						, m_serverConfig.WatchdogService.IPAddressType.ToString()
						, m_serverConfig.WatchdogService.Port.ToString()
						, m_serverConfig.WatchdogService.PollingInterval.ToString()
						, m_serverConfig.WatchdogService.Control.ToString()
						), "WatchdogPassiveService::ReadServerConfig");

					//GLOBAL
					WatchdogGlobal.g_watchdogServiceName = m_serverConfig.WatchdogService.Name;
					// These globals are replaced on every reload, so the rest of the program sees
					// the latest watchdog endpoint.
					WatchdogGlobal.g_watchdogServiceIPAddress = m_serverConfig.WatchdogService.IPAddress;
					WatchdogGlobal.g_watchdogServiceIPAddressType = m_serverConfig.WatchdogService.IPAddressType;
					WatchdogGlobal.g_watchdogServicePort = m_serverConfig.WatchdogService.Port;
					//GLOBAL
					//RECEIVER
					if (false == m_receiverTargetServerStart)
					{
						// Default port for when the configuration lists no target server;
						// otherwise the loop takes the first server's port and stops.
						int portTargetServer = 9201;
						foreach (MMTargetServer ms in m_serverConfig.ServerInfo.Values)
						{
							portTargetServer = ms.Port;
							break;
						}
						//RECEIVER
						DataReceiverTargetServer rts = new DataReceiverTargetServer(ref WatchdogGlobal.g_log);
						// The receiver listens on the same port for both IPv4 and IPv6.
						rts.ListenV4(portTargetServer);
						rts.ListenV6(portTargetServer);
						//RECEIVER
						m_receiverTargetServerStart = true;
						m_initialTargetServerPort = portTargetServer;
						//RECOVERY HANDOVER
						RecoveryHandover rh = new RecoveryHandover();
						rh.FileName = "reboot.request";
						string path = System.IO.Path.Combine(rh.FolderPath, rh.FileName);
						if (System.IO.File.Exists(path))
						{
							RecoveryHandoverGeneral rhg = rh.ReadRecoveryHandover();
							ResultGeneral result = new ResultGeneral();
							result.ServerName = rhg.ServerName;
							result.ActionName = rhg.ActionName;
							result.ActionType = rhg.ActionType;
							result.ActionDirection = rhg.ActionDirection;
							ActionResult detail = new ActionResult();
							// The result data is the recovery name followed by a "|" separator,
							// e.g. "Restart" becomes "Restart|".
							string data = rhg.RecoveryName + "|";
							WatchdogGlobal.WriteResult(ActionResultType.RecoveryCompletion, 0, data, result, detail, ref WatchdogGlobal.g_log);
							System.IO.File.Delete(path);
						}
						//RECOVERY HANDOVER
					}
					//RECEIVER
					//CONTROL
					if (0 == m_serverConfig.WatchdogService.Control)
					{
						// Control 0 turns monitoring off; SetServerAndStartServerChecked checks
						// the same value and builds nothing, so after the clear no checker runs.
						WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Watchdog Passive Service will stop to monitor.", "WatchdogPassiveService::ReadServerConfig");
					}
					else
					{
						// With no target server, only this message is logged and nothing is built.
						if (0 >= m_serverConfig.ServerInfo.Count)
						{
							WatchdogGlobal.g_log.Write((int)LogLevel.Information, "Server Configuration : No Target Server", "WatchdogPassiveService::ReadServerConfig");
						}
						else
						{
							// Only the first target server is logged, because the loop ends with
							// break after it; SetServerAndStartServerChecked likewise builds only
							// the first.
							foreach (MMTargetServer ts in m_serverConfig.ServerInfo.Values)
							{
								WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : Target Server : Name={0}, IPAddress={1}, IPAddressType={2}, Port={3}, Type={4}, OSType={5}, RebootWaitingTime={6}ms"
									, ts.Name
									, ts.IPAddress
									, ts.IPAddressType.ToString()
									, ts.Port.ToString()
									, ts.Type.ToString()
									, ts.OSType.ToString()
									, ts.RebootWaitingTime.ToString()
									), "WatchdogPassiveService::ReadServerConfig");
								// The receiver keeps the port it first opened; a different
								// configured port is only reported.
								if (m_receiverTargetServerStart && m_initialTargetServerPort != ts.Port)
								{
									WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : Target Server : Changed port is available in the next Watchdog Passive Service startup. : Currenet Port={0}", m_initialTargetServerPort), "WatchdogPassiveService::ReadServerConfig");
								}

								// A server without actions ends the loop here, and nothing is
								// built for it either.
								if (0 >= ts.ActionList.Count)
								{
									WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : No Action", ts.Name), "WatchdogPassiveService::ReadServerConfig");
									break;
								}
								//ACTION
								lock (ts.ActionList.SyncRoot)
								{
									// Enumerated under the list's SyncRoot lock, as in
									// SetServerAndStartServerChecked. Each case casts to the
									// concrete class matching a.Type; if they do not match, the
									// cast throws and the outer catch resets the stored write
									// time. Types with no case are skipped.
									foreach (MMAction a in ts.ActionList)
									{
										switch (a.Type)
										{
											case ActionType.Ping:
												{
													MMActionPing mma = (MMActionPing)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, ThresholdCount={8}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.ThresholdCount.ToString()
														), "WatchdogPassiveService::ReadServerConfig");
													break;
												}
											case ActionType.Port:
												{
													MMActionPort mma = (MMActionPort)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, ThresholdCount={8}, PortNumber={9}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.ThresholdCount.ToString()
														, mma.PortNumber.ToString()
														), "WatchdogPassiveService::ReadServerConfig");
													break;
												}
											case ActionType.Web:
												{
													MMActionWeb mma = (MMActionWeb)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, ThresholdCount={8}, URL={9}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.ThresholdCount.ToString()
														, mma.URL
														), "WatchdogService::ReadServerConfig");
													break;
												}
											case ActionType.Database:
												{
													MMActionDatabase mma = (MMActionDatabase)a;
													// The password is left out of this log line,
													// although it is passed to the checker when the
													// checker is built.
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, ThresholdCount={8}, DSN={9}, User={10}, ConnectionOnly={11}, Table={12}, ConnectionTimeout={13}s, CommandTimeout={14}s"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.ThresholdCount.ToString()
														, mma.DSN
														, mma.User
														, mma.ConnectionOnly.ToString()
														, mma.Table
														, mma.ConnectionTimeout.ToString()
														, mma.CommandTimeout.ToString()
														), "WatchdogService::ReadServerConfig");
													break;
												}
											case ActionType.Hardware:
												{
													MMActionHardware mma = (MMActionHardware)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, ThresholdCount={8}, CPUThreshold={9}, RAMThreshold={10}, HDDThreshold={11}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.ThresholdCount.ToString()
														, mma.CPUThreshold.ToString()
														, mma.RAMThreshold.ToString()
														, mma.HDDThreshold.ToString()
														), "WatchdogService::ReadServerConfig");
													break;
												}
											case ActionType.EventLog:
												{
													MMActionEventLog mma = (MMActionEventLog)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, EventError={8}, EventWarning={9}, EventInformation={10}, LogApplication={11}, LogSecurity={12}, LogSystem={13}, DSN={14}, User={15}, ConnectionTimeout={16}s, CommandTimeout={17}s, InitialTimeSpan={18}m, RecoveryTriggerInformation={19}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.EventError.ToString()
														, mma.EventWarning.ToString()
														, mma.EventInformation.ToString()
														, mma.LogApplication.ToString()
														, mma.LogSecurity.ToString()
														, mma.LogSystem.ToString()
														, mma.DSN
														, mma.User
														, mma.ConnectionTimeout.ToString()
														, mma.CommandTimeout.ToString()
														, mma.InitialTimeSpan.ToString()
														, mma.RecoveryTriggerInformation
														), "WatchdogService::ReadServerConfig");
													break;
												}
											case ActionType.Process:
												{
													MMActionProcess mma = (MMActionProcess)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, Process={8}, Number={9}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.Process
														, mma.Number.ToString()
														), "WatchdogService::ReadServerConfig");
													break;
												}
											case ActionType.Custom:
												{
													MMActionCustom mma = (MMActionCustom)a;
													WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Configuration : {0} (Target Server) Action : Type={1}, Name={2}, Validity={3}, CheckInterval={4}ms, Direction={5}, Recovery={6}, LastUpdate={7}, ThresholdCount={8}, DLL={9}, ClassName={10}"
														, ts.Name
														, a.Type.ToString()
														, a.Name
														, a.Validity.ToString()
														, a.CheckInterval.ToString()
														, a.Direction.ToString()
														, a.Recovery
														, a.LastUpdate.ToString("yyyy/MM/dd HH:mm:ss.fff")
														, mma.ThresholdCount.ToString()
														, mma.DLL
														, mma.ClassName
														), "WatchdogService::ReadServerConfig");
													break;
												}
											// Unlisted action types are neither logged nor built.
											default:
												break;
										}
									}
								}
								//ACTION
								break;
							}
						}
					}
					//CONTROL
					return true;
				}
				// An unchanged file returns false, so the loop neither clears nor rebuilds.
				return false;
			}
			catch (Exception e)
			{
				// Forgets the stored write time, so the next pass reads the settings again.
				m_serverConfigLastUpdate = DateTime.MinValue;
				// Returning false also skips clearing and building on this pass.
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Error : {0}", e.ToString()), "WatchdogPassiveService::ReadServerConfig");
				return false;
			}
		}

		/// <summary>
		/// Tears down the current checkers before a rebuild: clears each server's actions, releases
		/// its waiting thread and empties all three tables. Returns true when there was nothing to
		/// do or the teardown finished, and false on an exception.
		/// </summary>
		private bool StopServerCheckedAndClear()
		{
			try
			{
				// Empty tables, on the first build or after control was off, need no work.
				if (0 >= m_servers.Count)
				{
					return true;
				}
				// Set before the fault events are signalled, so the woken threads skip
				// StopChecked.
				m_serverStopRequest = true;
				foreach (WSTargetServer sv in m_servers.Values)
				{
					sv.ClearAllActions();
				}
				foreach (ManualResetEvent mre in m_serverFaultEvents.Values)
				{
					// Setting each fault event lets its StartServerChecked thread leave WaitOne
					// and end.
					mre.Set();
				}
				m_serverFaultEvents.Clear();
				m_servers.Clear();
				m_serverThreads.Clear();
				// Ids restart at 0, which is safe because all tables were just emptied and
				// Hashtable.Add will not meet an old key.
				m_serverId = 0;
				// Forces a garbage collection after the references to the old servers are dropped.
				GC.Collect();
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "TargetServer is stopped and cleared.", "WatchdogPassiveService::StopServerCheckedAndClear");
				return true;
			}
			catch (Exception e)
			{
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Error : {0}", e.ToString()), "WatchdogPassiveService::StopServerCheckedAndClear");
				return false;
			}
		}
		
		/// <summary>
		/// Used once, when the administration loop ends: stops each server's checks and releases
		/// its waiting thread, but keeps the tables.
		/// </summary>
		private bool StopServerChecked()
		{
			try
			{
				if (0 >= m_servers.Count)
				{
					return true;
				}
				// As in the clearing path, the flag must be set before the events so the woken
				// threads skip their own StopChecked.
				m_serverStopRequest = true;
				foreach (WSTargetServer sv in m_servers.Values)
				{
					sv.StopChecked();
				}
				foreach (ManualResetEvent mre in m_serverFaultEvents.Values)
				{
					mre.Set();
				}
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "TargetServer is stopped.", "WatchdogPassiveService::StopServerChecked");
				return true;
			}
			catch (Exception e)
			{
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Error : {0}", e.ToString()), "WatchdogPassiveService::StopServerChecked");
				return false;
			}
		}
		
		/// <summary>
		/// Builds a WSTargetServer with one checker per valid passive action for the first
		/// configured target server, registers it under the next id, and then starts every thread
		/// in the thread table. Returns true also when control is off or nothing is configured, and
		/// false on an exception.
		/// </summary>
		private bool SetServerAndStartServerChecked()
		{
			try
			{
				//CONTROL
				if (0 == m_serverConfig.WatchdogService.Control)
				{
					// Control 0 builds and starts nothing.
					return true;
				}
				//CONTROL
				//TARGETSERVER INFORMATION
				if (0 >= m_serverConfig.ServerInfo.Count)
				{
					return true;
				}

				foreach (MMTargetServer ts in m_serverConfig.ServerInfo.Values)
				{
					// With no actions the loop ends before anything is added, so no thread is
					// started.
					if (0 >= ts.ActionList.Count)
					{
						break;
					}
					//MRE
					ManualResetEvent mreFault = new ManualResetEvent(false);
					// Hashtable.Add throws on a duplicate key; ids come from a counter reset when
					// the tables are cleared, so each key here is new.
					m_serverFaultEvents.Add(m_serverId, mreFault);
					//THREAD
					ManualResetEvent mreEnd = new ManualResetEvent(false);
					// The server receives both events; the end event is not kept in any table
					// here.
					WSTargetServer sv = new WSTargetServer(ts, mreFault, mreEnd, ref WatchdogGlobal.g_log);
					m_servers.Add(m_serverId, sv);
					// The thread is only created here and is started after the loop.
					Thread th = new Thread(StartServerChecked);
					th.IsBackground = true;
					m_serverThreads.Add(m_serverId, th);
					//THREAD
					//ACTION
					lock (ts.ActionList.SyncRoot)
					{
						foreach (MMAction a in ts.ActionList)
						{
							// Actions with Validity 0, or whose direction differs from the
							// service's Passive direction, get no checker.
							if (0 == a.Validity || WatchdogGlobal.g_serviceActionDirection != a.Direction)
							{
								continue;
							}
							//RECOVERY
							MMRecovery r = null;
							// r stays null when the info list has the wrong number of entries or
							// the OS type has no case, and is replaced by MMRecoveryNone below.
							switch (a.RecoveryType)
							{
								case RecoveryType.None:
									{
										r = new MMRecoveryNone();
										break;
									}
								case RecoveryType.Reboot:
									{
										r = new MMRecoveryReboot();
										break;
									}
								case RecoveryType.ProcessStart:
									{
										switch (ts.OSType)
										{
											case TargetServerOSType.Windows:
												{
													// A Windows process start needs exactly four
													// entries: process, argument and wait time at
													// indexes 0 to 2; the fourth is not read here, and
													// the window style is always "1".
													if (4 == a.RecoveryInfoList.Count)
													{
														MMRecoveryProcessStart rps = new MMRecoveryProcessStart();
														rps.OSType = ts.OSType;
														rps.Process = (string)a.RecoveryInfoList[0];
														rps.Argument = (string)a.RecoveryInfoList[1];
														try
														{
															// NumberStyles.None accepts plain digits only: "30"
															// is kept, while "-5", " 30", "30s" or a value above
															// int.MaxValue throws and the wait time becomes "0".
															int.Parse((string)a.RecoveryInfoList[2], System.Globalization.NumberStyles.None);
															rps.WaitTime = (string)a.RecoveryInfoList[2];
														}
														catch
														{
															rps.WaitTime = "0";
														}
														rps.WindowStyle = "1";
														r = rps;
													}
													else
													{
														WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("{0} (Action) in {1} (TargetServer) : Recovery is set to None because its information is invalid. : {2}"
															, a.Name
															, ts.Name
															, a.RecoveryInformation
															), "WatchdogPassiveService::SetServerAndStartServerChecked");
													}
													break;
												}
											case TargetServerOSType.Linux:
											case TargetServerOSType.Other:
												{
													// Linux and Other need exactly two entries, process
													// and argument, with no wait time or window style.
													if (2 == a.RecoveryInfoList.Count)
													{
														MMRecoveryProcessStart rps = new MMRecoveryProcessStart();
														rps.OSType = ts.OSType;
														rps.Process = (string)a.RecoveryInfoList[0];
														rps.Argument = (string)a.RecoveryInfoList[1];
														r = rps;
													}
													else
													{
														WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("{0} (Action) in {1} (TargetServer) : Recovery is set to None because its information is invalid. : {2}"
															, a.Name
															, ts.Name
															, a.RecoveryInformation
															), "WatchdogPassiveService::SetServerAndStartServerChecked");
													}
													break;
												}
										}
										break;
									}
								case RecoveryType.ServiceRestart:
									{
										// The single entry is the name of the service to restart.
										if (1 == a.RecoveryInfoList.Count)
										{
											MMRecoveryServiceRestart rsr = new MMRecoveryServiceRestart();
											rsr.ServiceName = (string)a.RecoveryInfoList[0];
											r = rsr;
										}
										else
										{
											WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("{0} (Action) in {1} (TargetServer) : Recovery is set to None because its information is invalid. : {2}"
												, a.Name
												, ts.Name
												, a.RecoveryInformation
												), "WatchdogPassiveService::SetServerAndStartServerChecked");
										}
										break;
									}
								case RecoveryType.Custom:
									{
										// Two entries: the DLL and the class name to load for the
										// recovery.
										if (2 == a.RecoveryInfoList.Count)
										{
											MMRecoveryCustom rc = new MMRecoveryCustom();
											rc.DLL = (string)a.RecoveryInfoList[0];
											rc.ClassName = (string)a.RecoveryInfoList[1];
											r = rc;
										}
										else
										{
											WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("{0} (Action) in {1} (TargetServer) : Recovery is set to None because its information is invalid. : {2}"
												, a.Name
												, ts.Name
												, a.RecoveryInformation
												), "WatchdogService::SetAllServersAndStartAllServersChecked");
										}
										break;
									}
							}
							// Every checker gets a recovery object, so a misconfigured recovery
							// falls back to doing nothing instead of failing the build.
							if (null == r)
							{
								r = new MMRecoveryNone();
							}
							//RECOVERY
							switch (a.Type)
							{
								// Each case casts to the class matching a.Type and adds the
								// matching checker with the shared recovery; Web, Database and
								// Custom also get the direction, and Process and EventLog get no
								// threshold count.
								case ActionType.Ping:
									{
										MMActionPing mma = (MMActionPing)a;
										sv.AddAction(new WSActionPing(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, mma.ThresholdCount));
										break;
									}
								case ActionType.Port:
									{
										MMActionPort mma = (MMActionPort)a;
										sv.AddAction(new WSActionPort(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, mma.ThresholdCount, mma.PortNumber));
										break;
									}
								case ActionType.Web:
									{
										MMActionWeb mma = (MMActionWeb)a;
										sv.AddAction(new WSActionWeb(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, a.Direction, mma.ThresholdCount, mma.URL));
										break;
									}
								case ActionType.Database:
									{
										MMActionDatabase mma = (MMActionDatabase)a;
										sv.AddAction(new WSActionDatabase(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, a.Direction, mma.ThresholdCount, mma.DSN, mma.User, mma.Password, mma.ConnectionOnly, mma.Table, mma.ConnectionTimeout, mma.CommandTimeout));
										break;
									}
								case ActionType.Hardware:
									{
										MMActionHardware mma = (MMActionHardware)a;
										sv.AddAction(new WSActionHardware(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, mma.ThresholdCount, mma.CPUThreshold, mma.RAMThreshold, mma.HDDThreshold));
										break;
									}
								case ActionType.EventLog:
									{
										MMActionEventLog mma = (MMActionEventLog)a;
										sv.AddAction(new WSActionEventLog(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, mma.EventError, mma.EventWarning, mma.EventInformation, mma.LogApplication, mma.LogSecurity, mma.LogSystem, mma.DSN, mma.User, mma.Password, mma.ConnectionTimeout, mma.CommandTimeout, mma.InitialTimeSpan, mma.RecoveryTriggerInformation));
										break;
									}
								case ActionType.Process:
									{
										MMActionProcess mma = (MMActionProcess)a;
										sv.AddAction(new WSActionProcess(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, mma.Process, mma.Number));
										break;
									}
								case ActionType.Custom:
									{
										MMActionCustom mma = (MMActionCustom)a;
										sv.AddAction(new WSActionCustom(a.Name, a.CheckInterval, r, ts, ref WatchdogGlobal.g_log, a.Direction, mma.ThresholdCount, mma.DLL, mma.ClassName));
										break;
									}
							}
						}
					}
					//ACTION
					m_serverId++;
					// Only the first target server is ever built.
					break;
				}
				//TARGETSERVER INFORMATION
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "TargetServer is set.", "WatchdogPassiveService::SetServerAndStartServerChecked");
				// Cleared before the threads start, so a fault detected by a new server leads its
				// thread to call StopChecked.
				m_serverStopRequest = false;
				// Every thread in the table is new, since the tables were empty before this call;
				// each is started with its boxed int key, which StartServerChecked uses to look up
				// the other two tables.
				foreach (DictionaryEntry de in m_serverThreads)
				{
					Thread th = (Thread)de.Value;
					th.Start(de.Key);
				}
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, "TargetServer is started to be checked.", "WatchdogPassiveService::SetServerAndStartServerChecked");
				return true;
			}
			catch (Exception e)
			{
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Error : {0}", e.ToString()), "WatchdogPassiveService::SetServerAndStartServerChecked");
				return false;
			}
		}

		/// <summary>
		/// Runs on one per-server thread: starts that server's checks, then blocks until its fault
		/// event is set, and stops the checks itself only if no stop path set the event.
		/// </summary>
		private void StartServerChecked(object serverId)
		{
			try
			{
				WSTargetServer sv = (WSTargetServer)m_servers[serverId];
				ManualResetEvent mreFault = (ManualResetEvent)m_serverFaultEvents[serverId];
				sv.StartChecked();
				// WaitOne with no timeout blocks until the event is set and then returns true.
				if (mreFault.WaitOne())
				{
					// When a stop path set the event, the flag is true and that path handles the
					// server itself.
					if (false == m_serverStopRequest)
					{
						// A 100 ms pause comes before the server's checks are stopped after a
						// fault.
						Thread.Sleep(100);
						sv.StopChecked();
					}
				}
			}
			catch (Exception e)
			{
				// Errors end only this server's thread; the administration loop keeps running.
				WatchdogGlobal.g_log.Write((int)LogLevel.Information, string.Format("Server Thread Error : {0}", e.ToString()), "WatchdogPassiveService::StartServerChecked");
			}
		}

		#region コンポーネント デザイナで生成されたコード
		/// <summary> 
		/// デザイナ サポートに必要なメソッドです。このメソッドの内容を 
		/// コード エディタで変更しないでください。
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// 使用中のリソースをすべてクリーンアップします。
		/// </summary>
		/// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
		protected override void Dispose( bool disposing )
		{
			if( disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// CanShutdown = true is what makes the system call OnShutdown at shutdown.
		/// </summary>
		private void InitializeComponent()
		{
				// 
				// WatchdogPassiveService
				// 
				this.CanShutdown = true;
				this.ServiceName = "WatchdogPassiveService";
		}
		#endregion
	}
}
