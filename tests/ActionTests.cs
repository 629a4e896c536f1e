/*
 * Runs the passive service with generated settings and checks the result lines it reports for each
 * action kind. Each test starts a service, waits for expected lines, stops it, then asserts on
 * what was recorded, including actions that must produce nothing.
 */
using System.Diagnostics;
using System.Net;
using System.Threading;
using Xunit;

namespace WatchdogPassiveService.Tests
{
	public class ActionTests
	{
		[Fact]
		public void PingRunsOnlyValidPassiveActions()
		{
			// Only the valid passive action should report: one copy has Validity set to 0 and
			// another has its direction switched to Active.
			Service service = Harness.Start(Harness.Settings(Harness.Action("Ping", "Pinged", "ThresholdCount=\"3\"")
				+ Harness.Action("Ping", "Invalid", "").Replace("Validity=\"1\"", "Validity=\"0\"")
				+ Harness.Action("Ping", "Active", "").Replace("Passive", "Active")));
			Assert.NotNull(Harness.WaitFor("ServerName=Target, ActionName=Pinged, ActionType=Ping, ActionDirection=Passive, Result=Success, Count=0"));
			// Gives the other actions time to report before the absence checks.
			Thread.Sleep(500);
			service.Stop();
			Assert.Empty(Harness.Results("ActionName=Invalid,"));
			Assert.Empty(Harness.Results("ActionName=Active,"));
		}

		[Fact]
		public void PortFailuresCountUpToTheThresholdThenRecover()
		{
			Service service = Harness.Start(Harness.Settings(Harness.Action("Port", "Closed", "ThresholdCount=\"2\" PortNumber=\"19299\"")));
			// With threshold 2 on a closed port, counts go 1 then 2, recovery None completes with
			// Data=None|, and the count restarts, so Count=1 appears twice and Count=3 never.
			Assert.NotNull(Harness.WaitFor("ActionName=Closed, ActionType=Port, ActionDirection=Passive, Result=Failure, Count=1"));
			Assert.NotNull(Harness.WaitFor("ActionName=Closed,", "Result=Failure, Count=2"));
			Assert.NotNull(Harness.WaitFor("ActionName=Closed,", "Result=RecoveryCompletion, Count=0, Data=None|"));
			Thread.Sleep(500);
			service.Stop();
			Assert.Equal(2, Harness.Results("Result=Failure, Count=1").Length);
			Assert.Empty(Harness.Results("Count=3"));
		}

		[Fact]
		public void WebFailsOnAnErrorStatus()
		{
			HttpListener http = new HttpListener();
			http.Prefixes.Add("http://127.0.0.1:19280/");
			http.Start();
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						HttpListenerContext context = http.GetContext();
						// Serves 200 for /ok and 404 for every other path until the listener
						// stops, which ends GetContext with an exception.
						context.Response.StatusCode = "/ok" == context.Request.Url.AbsolutePath ? 200 : 404;
						context.Response.Close();
					}
				}
				catch (HttpListenerException)
				{
				}
			}) { IsBackground = true }.Start();
			Service service = Harness.Start(Harness.Settings(Harness.Action("Web", "Page", "URL=\"http://127.0.0.1:19280/ok\"")
				+ Harness.Action("Web", "Missing", "URL=\"http://127.0.0.1:19280/missing\"")));
			Assert.NotNull(Harness.WaitFor("ActionName=Page, ActionType=Web,", "Result=Success"));
			Assert.Contains("404", Harness.WaitFor("ActionName=Missing,", "Result=Failure"));
			service.Stop();
			http.Stop();
		}

		[Fact]
		public void HardwareFailsAboveItsThresholds()
		{
			// Thresholds of 100 accept any reading; 0 fails whenever any measured use is above
			// zero.
			Service service = Harness.Start(Harness.Settings(Harness.Action("Hardware", "Roomy", "CPUThreshold=\"100\" RAMThreshold=\"100\" HDDThreshold=\"100\"")
				+ Harness.Action("Hardware", "Tight", "CPUThreshold=\"0\" RAMThreshold=\"0\" HDDThreshold=\"0\"")));
			Assert.NotNull(Harness.WaitFor("ActionName=Roomy, ActionType=Hardware,", "Result=Success"));
			Assert.Matches("Result=Failure, .*CPU=\\d+%, RAM=\\d+%, HDD=\\d+%", Harness.WaitFor("ActionName=Tight,", "Result=Failure"));
			service.Stop();
		}

		[Fact]
		public void ProcessFailsWhenFewerRun()
		{
			using (Process sleep = Process.Start("sleep", "30"))
			{
				// One sleep process satisfies Number 1 but not 1000.
				Service service = Harness.Start(Harness.Settings(Harness.Action("Process", "Enough", "Process=\"sleep\" Number=\"1\"")
					+ Harness.Action("Process", "TooFew", "Process=\"sleep\" Number=\"1000\"")));
				Assert.NotNull(Harness.WaitFor("ActionName=Enough, ActionType=Process,", "Result=Success"));
				Assert.NotNull(Harness.WaitFor("ActionName=TooFew,", "Result=Failure"));
				service.Stop();
				sleep.Kill();
			}
		}
	}
}
