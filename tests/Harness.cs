/*
 * Supplies the test fixtures: a Service subclass that calls the service's start and stop hooks
 * directly, and a static harness. The harness writes the settings and log configuration beside the
 * assembly and collects every report sent to loopback port 19200. Two custom action classes are
 * loaded from this assembly. Harness.Start stops any running service, clears the collected reports
 * and starts a new one. WaitFor and Results then search the reports, and Log reads the file named
 * in the log configuration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Global;

namespace WatchdogPassiveService.Tests
{
	// The service as mono-service runs it: OnStart, then OnStop.
	public class Service : WatchdogPassiveService
	{
		/// <summary>
		/// Makes OnStop run at most once for each Start, so that both Harness.Start and a test can
		/// call Stop on the same instance.
		/// </summary>
		bool m_started;

		public void Start()
		{
			m_started = true;
			OnStart(null);
		}

		public void Stop()
		{
			if (m_started)
			{
				m_started = false;
				OnStop();
			}
		}
	}

	// A settings file beside the assembly, and a TcpListener standing for the Watchdog Service.
	public static class Harness
	{
		public static readonly string Folder = Path.GetDirectoryName(typeof(WatchdogPassiveService).Assembly.Location);
		public static readonly string SettingsPath = Path.Combine(Folder, "passive_server.config");
		/// <summary>
		/// Every report text the listener receives. The accept thread and the test threads share
		/// it, so all access takes its lock.
		/// </summary>
		static readonly List<string> s_results = new List<string>();
		/// <summary>
		/// The service started last. Start stops it first, so Start never leaves two services
		/// running.
		/// </summary>
		static Service s_service;

		/// <summary>
		/// Runs once, on first use of Harness. The listener on 19200 matches the WatchdogService
		/// Port in Settings and lives for the whole test process.
		/// </summary>
		static Harness()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 19200);
			listener.Start();
			Thread th = new Thread(() =>
			{
				while (true)
				{
					using (TcpClient client = listener.AcceptTcpClient())
					{
						// Reads until the sender closes the connection, so each connection becomes
						// one report string.
						string text = new StreamReader(client.GetStream()).ReadToEnd();
						lock (s_results)
						{
							s_results.Add(text);
						}
					}
				}
			});
			// A background thread keeps the endless accept loop from holding the test process
			// open.
			th.IsBackground = true;
			th.Start();
		}

		/// <summary>
		/// Target defaults to OSType="Linux", and tests pass other attribute text to change it.
		/// Control becomes the Control attribute; ControlZeroChecksNothing passes 0.
		/// </summary>
		public static string Settings(string actions, string target = "OSType=\"Linux\"", int control = 1)
		{
			return "<ServerConfiguration><WatchdogService Name=\"WS\" IPAddress=\"127.0.0.1\" IPAddressType=\"IPv4\" Port=\"19200\" PollingInterval=\"300\" Control=\"" + control + "\"/>"
				+ "<TargetServer Name=\"Target\" IPAddress=\"127.0.0.1\" IPAddressType=\"IPv4\" Port=\"19201\" Type=\"Server\" RebootWaitingTime=\"300000\" " + target + ">" + actions + "</TargetServer></ServerConfiguration>";
		}

		public static string Action(string type, string name, string attributes, string recoveryType = "None", string recoveryInformation = "")
		{
			// Every action is valid, passive and checked every 200 ms. Attributes are inserted
			// raw, so callers must quote their own values.
			return string.Format("<Action Type=\"{0}\" Name=\"{1}\" Validity=\"1\" CheckInterval=\"200\" Direction=\"Passive\" Recovery=\"R\" RecoveryType=\"{2}\" RecoveryInformation=\"{3}\" LastUpdate=\"2026/12/01 00:00:00\" {4}/>", type, name, recoveryType, recoveryInformation, attributes);
		}

		public static Service Start(string settings)
		{
			if (null != s_service)
			{
				s_service.Stop();
			}
			// Level 3 is needed for the lines the tests look for, because Level=2 stops them.
			// Deleting test.log first means Log shows only this run.
			File.WriteAllText(Path.Combine(Folder, "watchdogp_log.conf"), "FilePath=test.log\nLevel=3\n");
			File.Delete(Path.Combine(Folder, "test.log"));
			File.WriteAllText(SettingsPath, settings);
			// Cleared after the previous service has stopped, so that results start fresh for this
			// run.
			lock (s_results)
			{
				s_results.Clear();
			}
			s_service = new Service();
			s_service.Start();
			return s_service;
		}

		public static string[] Results(string text)
		{
			lock (s_results)
			{
				return s_results.Where(r => r.Contains(text)).ToArray();
			}
		}

		public static string WaitFor(params string[] parts)
		{
			// Polls every 50 ms for up to 8 seconds. A null result means nothing matched in time,
			// and the tests turn that into an assertion failure.
			for (DateTime end = DateTime.Now.AddSeconds(8); DateTime.Now < end; Thread.Sleep(50))
			{
				// parts[0] narrows the list, every part must then appear, and the earliest
				// matching report is returned.
				string[] found = Results(parts[0]).Where(r => parts.All(r.Contains)).ToArray();
				if (0 < found.Length)
				{
					return found[0];
				}
			}
			return null;
		}

		public static string Log()
		{
			return File.ReadAllText(Path.Combine(Folder, "test.log"));
		}

		public static int Count(string text, string part)
		{
			// Counts non-overlapping occurrences: splitting "a,b,a" on "a" gives three pieces, so
			// the result is 2.
			return text.Split(new string[] { part }, StringSplitOptions.None).Length - 1;
		}
	}

	// A custom DLL's classes: the test assembly itself.
	public class CustomPass : ICustomAction, ICustomRecovery
	{
		public bool ExecuteAction(string ipAddress)
		{
			// Passes only for the loopback address, which is the target address in the test
			// settings.
			return "127.0.0.1" == ipAddress;
		}

		public bool ExecuteRecovery(string ipAddress)
		{
			return true;
		}
	}

	public class CustomFail : ICustomAction, ICustomRecovery
	{
		public bool ExecuteAction(string ipAddress)
		{
			return false;
		}

		public bool ExecuteRecovery(string ipAddress)
		{
			return false;
		}
	}
}
