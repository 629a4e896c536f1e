/*
 * Tests the recovery types that run after an action fails, using a Port action on 19299 whose
 * check the tests expect to fail. Each test starts the service through the harness and waits for
 * the Failure or recovery report. It then stops the service and inspects the reports, the log
 * file, or files the recovery created.
 */
using System.IO;
using System.Threading;
using Xunit;

namespace WatchdogPassiveService.Tests
{
	public class RecoveryTests
	{
		static string Closed(string recoveryType, string recoveryInformation)
		{
			// No listener is expected on port 19299, so the check fails and the given recovery
			// runs.
			return Harness.Action("Port", "Closed", "PortNumber=\"19299\"", recoveryType, recoveryInformation);
		}

		[Theory]
		[InlineData("Linux", "-r now")]
		[InlineData("Windows", "/r /t 0")]
		public void RebootIsHandedOverAndReportedAfterTheRestart(string os, string arguments)
		{
			// reboot.request carries a pending reboot across the restart. It is deleted first so
			// that a leftover from an earlier run cannot count, and it must be gone once the
			// second service has reported.
			string request = Path.Combine(Harness.Folder, "reboot.request");
			File.Delete(request);
			Service service = Harness.Start(Harness.Settings(Closed("Reboot", ""), "OSType=\"" + os + "\""));
			Assert.NotNull(Harness.WaitFor("ActionName=Closed,", "Result=Failure"));
			// Leaves time for more passes. Assert.Single then shows that the failed action
			// reported only once after the reboot was handed over.
			Thread.Sleep(1000);
			service.Stop();
			Assert.Single(Harness.Results("ActionName=Closed,"));
			// The expected shutdown arguments depend on OSType: Linux uses -r now and Windows uses
			// /r /t 0.
			Assert.Contains("shutdown (stand-in): " + arguments, Harness.Log());
			// A second service with different settings must still report the Closed recovery
			// completion, with Data=Reboot|, from the handed-over reboot.
			service = Harness.Start(Harness.Settings(Harness.Action("Port", "Open", "PortNumber=\"19200\"")));
			Assert.NotNull(Harness.WaitFor("ServerName=Target, ActionName=Closed, ActionType=Port, ActionDirection=Passive, Result=RecoveryCompletion, Count=0, Data=Reboot|"));
			Assert.NotNull(Harness.WaitFor("ActionName=Open,"));
			Thread.Sleep(600);
			service.Stop();
			// Exactly one completion report across the extra passes, and the request file must
			// have been consumed.
			Assert.Single(Harness.Results("Result=RecoveryCompletion"));
			Assert.False(File.Exists(request));
		}

		/// <summary>
		/// RecoveryInformation is pipe-separated, with the program first and its argument second.
		/// The third row's extra 0 is expected to be rejected as invalid, so recovery becomes None
		/// and no file is created.
		/// </summary>
		[Theory]
		[InlineData("Linux", "touch|{0}", "ProcessStart|")]
		[InlineData("Windows", "touch|{0}|5x|1", "ProcessStart|")]
		[InlineData("Linux", "touch|{0}|0", "None|")]
		public void ProcessStartRunsTheProcessWithItsArgument(string os, string information, string data)
		{
			string file = Path.Combine(Harness.Folder, "started.flag");
			File.Delete(file);
			Service service = Harness.Start(Harness.Settings(Closed("ProcessStart", string.Format(information, file)), "OSType=\"" + os + "\""));
			Assert.NotNull(Harness.WaitFor("ActionName=Closed,", "Result=RecoveryCompletion, Count=0, Data=" + data));
			service.Stop();
			// SpinUntil with 0 ms checks only once, so the None row asserts the file is absent
			// right after stopping.
			bool started = "None|" != data;
			Assert.Equal(started, SpinWait.SpinUntil(() => File.Exists(file), started ? 2000 : 0));
			Assert.Equal(!started, Harness.Log().Contains("Closed (Action) in Target (TargetServer) : Recovery is set to None because its information is invalid."));
		}

		[Fact]
		public void ServiceRestartStopsThenStartsTheService()
		{
			Service service = Harness.Start(Harness.Settings(Closed("ServiceRestart", "TargetService")));
			string result = Harness.WaitFor("ActionName=Closed,", "Result=RecoveryCompletion, Count=0, Data=ServiceRestart|");
			service.Stop();
			// The completion report itself carries the logged service-control lines, with stop
			// before start and only whitespace between them.
			Assert.Matches("net \\(stand-in\\): stop TargetService\\s+net \\(stand-in\\): start TargetService", result);
		}

		[Fact]
		public void CustomClassesDecideTheCheckAndTheRecovery()
		{
			// This test assembly serves as the custom DLL. RecoveryInformation takes the form
			// path|class name.
			string dll = typeof(CustomPass).Assembly.Location;
			string pass = "DLL=\"" + dll + "\" ClassName=\"WatchdogPassiveService.Tests.CustomPass\"";
			string fail = "DLL=\"" + dll + "\" ClassName=\"WatchdogPassiveService.Tests.CustomFail\"";
			Service service = Harness.Start(Harness.Settings(Harness.Action("Custom", "Passing", pass)
				+ Harness.Action("Custom", "Recovered", fail, "Custom", dll + "|WatchdogPassiveService.Tests.CustomPass")
				+ Harness.Action("Custom", "Unrecovered", fail, "Custom", dll + "|WatchdogPassiveService.Tests.CustomFail")
				+ Harness.Action("Custom", "Unloadable", fail, "Custom", dll + "|NoSuchClass")));
			Assert.NotNull(Harness.WaitFor("ActionName=Passing, ActionType=Custom,", "Result=Success"));
			Assert.NotNull(Harness.WaitFor("ActionName=Recovered,", "Result=Failure"));
			Assert.NotNull(Harness.WaitFor("ActionName=Recovered,", "Result=RecoveryCompletion, Count=0, Data=Custom|"));
			Assert.NotNull(Harness.WaitFor("ActionName=Unrecovered,", "Result=RecoveryFailure, Count=0, Data=Custom|"));
			// An unknown class name must end in RecoveryFailure while the other actions keep
			// reporting.
			Assert.NotNull(Harness.WaitFor("ActionName=Unloadable,", "Result=RecoveryFailure"));
			service.Stop();
		}
	}
}
