/*
 * Runs each monitored check on its own background thread and reports every outcome. WSAction.Run
 * calls a subclass's Check once per interval, counts consecutive failures and writes each result
 * through WatchdogGlobal.WriteResult. Once the count reaches the threshold, it runs a WSRecovery
 * and resets the count. A Check fails by returning false or throwing, and the exception message
 * becomes the result message. Subclasses probe ping, a TCP port, HTTP, an ODBC database, local
 * CPU/RAM/disk, Windows event logs copied into a database, process counts, or a class loaded from
 * a DLL.
 */
using System;
using System.Collections;
using System.Data.Odbc;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Global;
using ZennoTo.WatchdogService.Recoveries;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.MonitoringManager.Recoveries;

namespace ZennoTo.WatchdogService.Actions
{
	public abstract class WSAction
	{
		protected MMTargetServer m_targetServer;
		protected Log m_log;
		protected ResultGeneral m_result;
		/// <summary>
		/// Set by WSTargetServer.AddAction rather than the constructor, and handed to each
		/// WSRecovery, which signals it for a reboot.
		/// </summary>
		internal ManualResetEvent m_mreFault;
		int m_checkInterval;
		MMRecovery m_recovery;
		int m_thresholdCount;
		/// <summary>
		/// Consecutive failures since the last success or recovery; only this action's thread
		/// touches it.
		/// </summary>
		int m_count;
		ManualResetEvent m_mreStop;
		Thread m_thread;

		protected WSAction(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, ActionType type, ActionDirection direction, int thresholdCount)
		{
			m_targetServer = ts;
			m_log = log;
			m_result = new ResultGeneral();
			m_result.ServerName = ts.Name;
			m_result.ActionName = name;
			m_result.ActionType = type;
			m_result.ActionDirection = direction;
			m_checkInterval = checkInterval;
			m_recovery = recovery;
			m_thresholdCount = thresholdCount;
			m_mreStop = new ManualResetEvent(false);
		}

		protected abstract bool Check(ActionResult detail);

		internal void Start()
		{
			m_thread = new Thread(Run);
			m_thread.IsBackground = true;
			m_thread.Start();
		}

		internal void Stop()
		{
			// Setting the event first wakes the interval wait, so Join returns after at most the
			// check in progress rather than a full interval.
			m_mreStop.Set();
			if (null != m_thread)
			{
				m_thread.Join();
			}
		}

		private void Run()
		{
			// The do-while runs the first check at once, then waits CheckInterval ms between
			// checks until the stop event is set.
			do
			{
				ActionResult detail = new ActionResult();
				bool success;
				try
				{
					success = Check(detail);
				}
				catch (Exception e)
				{
					success = false;
					detail.Message = e.Message;
				}
				// Example with threshold 3: three failures give counts 1, 2, 3; the third triggers
				// recovery and resets to 0. A success resets the count at any time.
				m_count = success ? 0 : m_count + 1;
				WatchdogGlobal.WriteResult(success ? ActionResultType.Success : ActionResultType.Failure, m_count, "", m_result, detail, ref m_log);
				if (!success && m_count >= m_thresholdCount)
				{
					m_count = 0;
					ActionResult rd = new ActionResult();
					try
					{
						// If this throws, success keeps the false from the check, so
						// RecoveryFailure is reported with the exception message.
						success = new WSRecovery(m_recovery, m_targetServer, m_mreFault, ref m_log).Execute(m_result, rd);
					}
					catch (Exception e)
					{
						rd.Message = e.Message;
					}
					// A successful Reboot writes no result here; its details go to the
					// reboot.request handover instead. Other outcomes are written with the
					// recovery kind in Data, e.g. "ProcessStart|".
					if (!success || RecoveryType.Reboot != m_recovery.RecoveryType)
					{
						WatchdogGlobal.WriteResult(success ? ActionResultType.RecoveryCompletion : ActionResultType.RecoveryFailure, 0, m_recovery.RecoveryType.ToString() + "|", m_result, rd, ref m_log);
					}
				}
			} while (!m_mreStop.WaitOne(m_checkInterval));
		}

		/// <summary>
		/// An empty name yields the executable's folder itself, which the hardware check uses to
		/// find its drive.
		/// </summary>
		internal static string FullPath(string fileName)
		{
			return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), fileName);
		}

		protected static OdbcConnection Connect(string dsn, string user, string password, int connectionTimeout)
		{
			// Opens a DSN-based ODBC connection; the caller owns the open connection and disposes
			// it.
			OdbcConnection con = new OdbcConnection(string.Format("DSN={0};UID={1};PWD={2}", dsn, user, password));
			con.ConnectionTimeout = connectionTimeout;
			con.Open();
			return con;
		}
	}

	public class WSActionPing : WSAction
	{
		public WSActionPing(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, int thresholdCount)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Ping, WatchdogGlobal.g_serviceActionDirection, thresholdCount)
		{
		}

		protected override bool Check(ActionResult detail)
		{
			using (Ping ping = new Ping())
			{
				// Any status other than Success, e.g. TimedOut, fails, with the status and
				// round-trip time in the message.
				PingReply reply = ping.Send(m_targetServer.IPAddress);
				detail.Message = string.Format("{0} {1}ms", reply.Status, reply.RoundtripTime);
				return IPStatus.Success == reply.Status;
			}
		}
	}

	public class WSActionPort : WSAction
	{
		int m_portNumber;

		public WSActionPort(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, int thresholdCount, int portNumber)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Port, WatchdogGlobal.g_serviceActionDirection, thresholdCount)
		{
			m_portNumber = portNumber;
		}

		protected override bool Check(ActionResult detail)
		{
			// The socket family follows the configured address type so IPv6 targets can connect; a
			// refused or unreachable port throws from Connect, which Run reports as a failure.
			using (TcpClient client = new TcpClient(IPAddressType.IPv6 == m_targetServer.IPAddressType ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
			{
				client.Connect(m_targetServer.IPAddress, m_portNumber);
				detail.Message = string.Format("Port {0} is open.", m_portNumber);
				return true;
			}
		}
	}

	public class WSActionWeb : WSAction
	{
		string m_url;

		public WSActionWeb(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, ActionDirection direction, int thresholdCount, string url)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Web, direction, thresholdCount)
		{
			m_url = url;
		}

		protected override bool Check(ActionResult detail)
		{
			// GetResponse throws WebException on error statuses such as 404, so reaching the
			// message means success; the exception text, which contains the code, becomes the
			// failure message.
			using (HttpWebResponse response = (HttpWebResponse)WebRequest.Create(m_url).GetResponse())
			{
				detail.Message = string.Format("{0} {1}", (int)response.StatusCode, response.StatusDescription);
				return true;
			}
		}
	}

	public class WSActionDatabase : WSAction
	{
		string m_dsn;
		string m_user;
		string m_password;
		int m_connectionOnly;
		string m_table;
		int m_connectionTimeout;
		int m_commandTimeout;

		public WSActionDatabase(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, ActionDirection direction, int thresholdCount, string dsn, string user, string password, int connectionOnly, string table, int connectionTimeout, int commandTimeout)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Database, direction, thresholdCount)
		{
			m_dsn = dsn;
			m_user = user;
			m_password = password;
			m_connectionOnly = connectionOnly;
			m_table = table;
			m_connectionTimeout = connectionTimeout;
			m_commandTimeout = commandTimeout;
		}

		protected override bool Check(ActionResult detail)
		{
			using (OdbcConnection con = Connect(m_dsn, m_user, m_password, m_connectionTimeout))
			{
				detail.Message = string.Format("Connected to {0}.", m_dsn);
				// With 0, the table must also be readable, and the message shows its row count
				// instead.
				if (0 == m_connectionOnly)
				{
					OdbcCommand cmd = new OdbcCommand("SELECT COUNT(*) FROM " + m_table, con);
					cmd.CommandTimeout = m_commandTimeout;
					detail.Message = string.Format("{0} rows in {1}.", cmd.ExecuteScalar(), m_table);
				}
				return true;
			}
		}
	}

	public class WSActionHardware : WSAction
	{
		int m_cpuThreshold;
		int m_ramThreshold;
		int m_hddThreshold;

		public WSActionHardware(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, int thresholdCount, int cpuThreshold, int ramThreshold, int hddThreshold)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Hardware, WatchdogGlobal.g_serviceActionDirection, thresholdCount)
		{
			m_cpuThreshold = cpuThreshold;
			m_ramThreshold = ramThreshold;
			m_hddThreshold = hddThreshold;
		}

		protected override bool Check(ActionResult detail)
		{
			float cpu;
			using (PerformanceCounter pc = new PerformanceCounter("Processor", "% Processor Time", "_Total"))
			{
				// The first NextValue of a rate counter returns 0, so it is primed, then read
				// again one second later to get a real load figure.
				pc.NextValue();
				Thread.Sleep(1000);
				cpu = pc.NextValue();
			}
			Microsoft.VisualBasic.Devices.ComputerInfo ci = new Microsoft.VisualBasic.Devices.ComputerInfo();
			// Used percentages by integer division: 2 GB free of 8 GB gives 100 - 25 = 75.
			ulong ram = 100 - ci.AvailablePhysicalMemory * 100 / ci.TotalPhysicalMemory;
			DriveInfo drive = new DriveInfo(Path.GetPathRoot(FullPath("")));
			long hdd = 100 - drive.AvailableFreeSpace * 100 / drive.TotalSize;
			detail.Message = string.Format("CPU={0:0}%, RAM={1}%, HDD={2}%", cpu, ram, hdd);
			// Each reading must be at or below its threshold; 100 accepts any reading, and 0 fails
			// unless the reading is exactly 0.
			return cpu <= m_cpuThreshold && (long)ram <= m_ramThreshold && hdd <= m_hddThreshold;
		}
	}

	public class WSActionEventLog : WSAction
	{
		ArrayList m_entryTypes;
		ArrayList m_logNames;
		string m_dsn;
		string m_user;
		string m_password;
		int m_connectionTimeout;
		int m_commandTimeout;
		DateTime m_initialTime;
		string m_recoveryTriggerInformation;
		Hashtable m_lastIndex;

		public WSActionEventLog(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, int eventError, int eventWarning, int eventInformation, int logApplication, int logSecurity, int logSystem, string dsn, string user, string password, int connectionTimeout, int commandTimeout, int initialTimeSpan, string recoveryTriggerInformation)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.EventLog, WatchdogGlobal.g_serviceActionDirection, 1)
		{
			m_entryTypes = new ArrayList();
			if (0 != eventError)
			{
				m_entryTypes.Add(EventLogEntryType.Error);
			}
			if (0 != eventWarning)
			{
				m_entryTypes.Add(EventLogEntryType.Warning);
			}
			if (0 != eventInformation)
			{
				m_entryTypes.Add(EventLogEntryType.Information);
			}
			m_logNames = new ArrayList();
			if (0 != logApplication)
			{
				m_logNames.Add("Application");
			}
			if (0 != logSecurity)
			{
				m_logNames.Add("Security");
			}
			if (0 != logSystem)
			{
				m_logNames.Add("System");
			}
			m_dsn = dsn;
			m_user = user;
			m_password = password;
			m_connectionTimeout = connectionTimeout;
			m_commandTimeout = commandTimeout;
			// On the first pass of each log, entries written more than InitialTimeSpan minutes
			// before construction are skipped.
			m_initialTime = DateTime.Now.AddMinutes(-initialTimeSpan);
			m_recoveryTriggerInformation = recoveryTriggerInformation;
			m_lastIndex = new Hashtable();
		}

		protected override bool Check(ActionResult detail)
		{
			bool success = true;
			int count = 0;
			using (OdbcConnection con = Connect(m_dsn, m_user, m_password, m_connectionTimeout))
			{
				foreach (string logName in m_logNames)
				{
					using (EventLog log = new EventLog(logName))
					{
						foreach (EventLogEntry e in log.Entries)
						{
							// Once a log has a stored index, entries up to it are skipped and the
							// time cutoff no longer applies; if Application's last Index was 500,
							// only 501 and up are examined.
							if (m_lastIndex.ContainsKey(logName) ? e.Index <= (int)m_lastIndex[logName] : e.TimeWritten < m_initialTime)
							{
								continue;
							}
							// The marker advances past every new entry, including types filtered
							// out below, so none are scanned twice.
							m_lastIndex[logName] = e.Index;
							if (!m_entryTypes.Contains(e.EntryType))
							{
								continue;
							}
							// ODBC binds '?' placeholders by position, so the AddWithValue order
							// must match the column list; the parameter names play no part.
							OdbcCommand cmd = new OdbcCommand("INSERT INTO EventLogEntry (ServerName, ActionName, LogName, EntryType, Source, EventID, TimeWritten, Message) VALUES (?, ?, ?, ?, ?, ?, ?, ?)", con);
							cmd.CommandTimeout = m_commandTimeout;
							cmd.Parameters.AddWithValue("ServerName", m_result.ServerName);
							cmd.Parameters.AddWithValue("ActionName", m_result.ActionName);
							cmd.Parameters.AddWithValue("LogName", logName);
							cmd.Parameters.AddWithValue("EntryType", e.EntryType.ToString());
							cmd.Parameters.AddWithValue("Source", e.Source);
							cmd.Parameters.AddWithValue("EventID", e.InstanceId);
							cmd.Parameters.AddWithValue("TimeWritten", e.TimeWritten);
							cmd.Parameters.AddWithValue("Message", e.Message);
							cmd.ExecuteNonQuery();
							count++;
							// Any stored entry containing the trigger text fails the check and the
							// last such message is kept; an empty trigger never fails.
							if (!string.IsNullOrEmpty(m_recoveryTriggerInformation) && e.Message.Contains(m_recoveryTriggerInformation))
							{
								success = false;
								detail.Message = string.Format("{0} : {1}", logName, e.Message);
							}
						}
					}
				}
			}
			// On failure the trigger message is kept instead of the count.
			if (success)
			{
				detail.Message = string.Format("{0} entries are stored.", count);
			}
			return success;
		}
	}

	public class WSActionProcess : WSAction
	{
		string m_process;
		int m_number;

		public WSActionProcess(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, string process, int number)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Process, WatchdogGlobal.g_serviceActionDirection, 1)
		{
			m_process = process;
			m_number = number;
		}

		protected override bool Check(ActionResult detail)
		{
			// Matches by process name without extension; success needs at least Number running, so
			// one sleep process meets Number 1.
			int running = Process.GetProcessesByName(m_process).Length;
			detail.Message = string.Format("{0} processes named {1} are running.", running, m_process);
			return running >= m_number;
		}
	}

	public class WSActionCustom : WSAction
	{
		string m_dll;
		string m_className;

		public WSActionCustom(string name, int checkInterval, MMRecovery recovery, MMTargetServer ts, ref Log log, ActionDirection direction, int thresholdCount, string dll, string className)
			: base(name, checkInterval, recovery, ts, ref log, ActionType.Custom, direction, thresholdCount)
		{
			m_dll = dll;
			m_className = className;
		}

		protected override bool Check(ActionResult detail)
		{
			// A new instance is loaded from the executable's folder on every check; if the class
			// is not found, CreateInstance returns null and the call throws, which Run reports as
			// a failure.
			ICustomAction action = (ICustomAction)Assembly.LoadFrom(FullPath(m_dll)).CreateInstance(m_className);
			detail.Message = string.Format("{0} in {1}", m_className, m_dll);
			return action.ExecuteAction(m_targetServer.IPAddress);
		}
	}
}
