/*
 * Covers the service lifecycle and settings handling: logging on start and stop, and reloading the
 * settings file. It also covers Control=0, settings pushed to port 19201, log-level changes while
 * running, and starting despite a bad reboot request or port. Tests push settings with Send over
 * IPv4 or IPv6 and judge behaviour from the collected reports and the log file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using ZennoTo.WatchdogService.Global;

namespace WatchdogPassiveService.Tests
{
	public class ServiceTests
	{
		/// <summary>
		/// Port 19200 is the harness listener, so this check succeeds on every pass.
		/// </summary>
		static readonly string Open = Harness.Action("Port", "Open", "PortNumber=\"19200\"");

		[Fact]
		public void StartAndStopLogTheServiceAndEndEveryThread()
		{
			Service service = Harness.Start(Harness.Settings(Open));
			Assert.NotNull(Harness.WaitFor("ActionName=Open,", "Result=Success"));
			service.Stop();
			// Waits out any report still in flight, then checks that none arrives after Stop,
			// which shows the check threads have ended.
			Thread.Sleep(300);
			int sent = Harness.Results("ActionName=Open,").Length;
			Thread.Sleep(600);
			Assert.Equal(sent, Harness.Results("ActionName=Open,").Length);
			string log = Harness.Log();
			Assert.Contains("Watchdog Passive Service START", log);
			Assert.Contains("WatchdogPassiveService Version 1.0.0.0", log);
			Assert.Contains("Target Server Administration Thread is stopped.", log);
			// No Stop Timeout line and END as the final line mean shutdown completed in order.
			Assert.DoesNotContain("Stop Timeout", log);
			Assert.EndsWith("Watchdog Passive Service END" + Environment.NewLine, log);
		}

		[Fact]
		public void SettingsAreReadAgainOnlyWhenTheFileChanges()
		{
			Service service = Harness.Start(Harness.Settings(Harness.Action("Port", "First", "PortNumber=\"19200\"") + Harness.Action("Ping", "Second", "")));
			Assert.NotNull(Harness.WaitFor("ActionName=First,", "Result=Success"));
			// Several polling intervals pass with the file unchanged, yet the Watchdog Service
			// line must appear once, so an unchanged file is not parsed again.
			Thread.Sleep(1000);
			string log = Harness.Log();
			Assert.Equal(1, Harness.Count(log, "Server Configuration : Watchdog Service : Name=WS, IPAddress=127.0.0.1, IPAddressType=IPv4, Port=19200, PollingInterval=300ms, Control=1"));
			Assert.Contains("Server Configuration : Target Server : Name=Target, IPAddress=127.0.0.1, IPAddressType=IPv4, Port=19201", log);
			Assert.Contains("Action : Type=Port, Name=First, Validity=1, CheckInterval=200ms, Direction=Passive, Recovery=R, LastUpdate=2026/12/01 00:00:00.000, ThresholdCount=1, PortNumber=19200", log);
			Assert.Contains("Action : Type=Ping, Name=Second", log);
			// Rewriting the file must replace the actions, so Changed starts reporting and First
			// stops.
			File.WriteAllText(Harness.SettingsPath, Harness.Settings(Harness.Action("Port", "Changed", "PortNumber=\"19200\"")));
			Assert.NotNull(Harness.WaitFor("ActionName=Changed,"));
			Thread.Sleep(300);
			int first = Harness.Results("ActionName=First,").Length;
			// The truncated XML makes parsing throw. First must not resume, and the exception must
			// be logged only once even though later passes run.
			File.WriteAllText(Harness.SettingsPath, "<ServerConfiguration>");
			Thread.Sleep(1000);
			service.Stop();
			Assert.Equal(first, Harness.Results("ActionName=First,").Length);
			Assert.Equal(1, Harness.Count(Harness.Log(), "Error : System.Xml.XmlException"));
		}

		[Fact]
		public void ControlZeroChecksNothing()
		{
			// With Control=0, the service logs that monitoring stops and sends no report for the
			// action.
			Service service = Harness.Start(Harness.Settings(Open, control: 0));
			Thread.Sleep(1000);
			service.Stop();
			Assert.Contains("Watchdog Passive Service will stop to monitor.", Harness.Log());
			Assert.Empty(Harness.Results("ActionName=Open,"));
		}

		[Fact]
		public void ReceiverStoresOnlyASettingsFileThatEndsWithTheMarker()
		{
			Service service = Harness.Start(Harness.Settings(Open));
			Assert.NotNull(Harness.WaitFor("ActionName=Open,"));
			// Settings pushed to the target port over IPv4 and then IPv6 take effect only when the
			// marker is appended at the end.
			Send(IPAddress.Loopback, Harness.Settings(Harness.Action("Port", "PushedV4", "PortNumber=\"19200\"")) + WatchdogGlobal.g_stringEOFSHA);
			Assert.NotNull(Harness.WaitFor("ActionName=PushedV4,"));
			Send(IPAddress.IPv6Loopback, Harness.Settings(Harness.Action("Port", "PushedV6", "PortNumber=\"19200\"")) + WatchdogGlobal.g_stringEOFSHA);
			Assert.NotNull(Harness.WaitFor("ActionName=PushedV6,"));
			// Snapshot taken after the IPv6 push. The unmarked push must leave the file unchanged
			// and produce no reports.
			string stored = File.ReadAllText(Harness.SettingsPath);
			Send(IPAddress.Loopback, Harness.Settings(Harness.Action("Port", "Unmarked", "PortNumber=\"19200\"")));
			Thread.Sleep(1000);
			service.Stop();
			Assert.Equal(stored, File.ReadAllText(Harness.SettingsPath));
			Assert.Empty(Harness.Results("ActionName=Unmarked,"));
		}

		[Fact]
		public void LogLevelBelowInformationStopsTheLinesFromTheNextPass()
		{
			Service service = Harness.Start(Harness.Settings(Open));
			Assert.NotNull(Harness.WaitFor("ActionName=Open,"));
			// The level is lowered while running. Once a pass picks it up, the log must stop
			// growing while reports continue.
			File.WriteAllText(Path.Combine(Harness.Folder, "watchdogp_log.conf"), "FilePath=test.log\nLevel=2\n");
			Thread.Sleep(600);
			int length = Harness.Log().Length;
			int sent = Harness.Results("ActionName=Open,").Length;
			Thread.Sleep(600);
			service.Stop();
			Assert.True(sent < Harness.Results("ActionName=Open,").Length);
			Assert.Equal(length, Harness.Log().Length);
		}

		/// <summary>
		/// An unreadable reboot request, or a port of 70000 (above 65535), breaks the first pass,
		/// yet the Open check must still report.
		/// </summary>
		[Theory]
		[InlineData("unreadable", "19201")]
		[InlineData(null, "70000")]
		public void ChecksStartEvenWhenTheFirstPassFails(string handover, string port)
		{
			string request = Path.Combine(Harness.Folder, "reboot.request");
			File.Delete(request);
			if (null != handover)
			{
				File.WriteAllText(request, handover);
			}
			Service service = Harness.Start(Harness.Settings(Open).Replace("Port=\"19201\"", "Port=\"" + port + "\""));
			string result = Harness.WaitFor("ActionName=Open,");
			service.Stop();
			File.Delete(request);
			Assert.NotNull(result);
		}

		/// <summary>
		/// Uses the address family of the given address so that both IPv4 and IPv6 loopback reach
		/// the receiver on 19201. Disposing the client closes the connection, which ends the
		/// message.
		/// </summary>
		static void Send(IPAddress address, string text)
		{
			using (TcpClient client = new TcpClient(address.AddressFamily))
			{
				client.Connect(address, 19201);
				byte[] bytes = Encoding.UTF8.GetBytes(text);
				client.GetStream().Write(bytes, 0, bytes.Length);
			}
		}
	}
}
