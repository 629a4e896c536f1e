/*
 * Runs the service against an ODBC data source named watchdog to test Database and EventLog
 * actions. Outcomes come from the reports the harness listener collects and, for the event log,
 * from the EventLogEntry table itself. Each test starts the service with Harness.Start, waits on
 * report substrings with Harness.WaitFor, and stops the service before asserting on stored rows.
 */
using System;
using System.Collections.Generic;
using System.Data.Odbc;
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace WatchdogPassiveService.Tests
{
	public class DatabaseTests
	{
		/// <summary>
		/// Shared attribute text for every action. Each test appends its own attributes after the
		/// trailing space, and WrongPassword rewrites only the Password value.
		/// </summary>
		const string Login = "DSN=\"watchdog\" User=\"watchdog\" Password=\"watchdog\" ConnectionTimeout=\"5\" CommandTimeout=\"5\" ";

		[Fact]
		public void DatabaseCountsTheTableOrOnlyConnects()
		{
			// The test expects ConnectionOnly="1" with NoSuchTable to succeed, so the table
			// matters only when ConnectionOnly is 0. The failure reports must name the missing
			// table or carry the driver's Access denied text.
			Service service = Harness.Start(Harness.Settings(Harness.Action("Database", "TableExists", Login + "ConnectionOnly=\"0\" Table=\"EventLogEntry\"")
				+ Harness.Action("Database", "TableMissing", Login + "ConnectionOnly=\"0\" Table=\"NoSuchTable\"")
				+ Harness.Action("Database", "WrongPassword", Login.Replace("Password=\"watchdog\"", "Password=\"wrong\"") + "ConnectionOnly=\"1\" Table=\"EventLogEntry\"")
				+ Harness.Action("Database", "ConnectionOnly", Login + "ConnectionOnly=\"1\" Table=\"NoSuchTable\"")));
			Assert.NotNull(Harness.WaitFor("ActionName=TableExists, ActionType=Database,", "Result=Success"));
			Assert.Contains("NoSuchTable", Harness.WaitFor("ActionName=TableMissing,", "Result=Failure"));
			Assert.Contains("Access denied", Harness.WaitFor("ActionName=WrongPassword,", "Result=Failure"));
			Assert.NotNull(Harness.WaitFor("ActionName=ConnectionOnly,", "Result=Success"));
			service.Stop();
		}

		[Fact]
		public void EventLogStoresNewEntriesOfTheChosenTypesOnce()
		{
			// A fresh id for each run keeps messages from earlier runs or other writers out of the
			// LIKE match in Stored.
			string run = Guid.NewGuid().ToString("N");
			if (!EventLog.SourceExists("WatchdogTest"))
			{
				EventLog.CreateEventSource("WatchdogTest", "Application");
			}
			// This entry is written before the service starts, yet it is among the expected rows,
			// so the initial time span must cover it. The Warning entry is left out by
			// EventWarning="0".
			EventLog.WriteEntry("WatchdogTest", "Before " + run, EventLogEntryType.Error);
			EventLog.WriteEntry("WatchdogTest", "Warning " + run, EventLogEntryType.Warning);
			Service service = Harness.Start(Harness.Settings(Harness.Action("EventLog", "Events", Login + "EventError=\"1\" EventWarning=\"0\" EventInformation=\"1\" LogApplication=\"1\" LogSecurity=\"0\" LogSystem=\"0\" InitialTimeSpan=\"1\" RecoveryTriggerInformation=\"Trigger " + run + "\"")));
			Assert.NotNull(Harness.WaitFor("ActionName=Events, ActionType=EventLog,", "Result=Success"));
			EventLog.WriteEntry("WatchdogTest", "After " + run, EventLogEntryType.Information);
			// This Error entry matches RecoveryTriggerInformation, so it must produce a Failure
			// report and then RecoveryCompletion.
			EventLog.WriteEntry("WatchdogTest", "Trigger " + run, EventLogEntryType.Error);
			Assert.NotNull(Harness.WaitFor("ActionName=Events,", "Result=Failure", "Trigger " + run));
			Assert.NotNull(Harness.WaitFor("ActionName=Events,", "Result=RecoveryCompletion"));
			// Lets further passes run after recovery, so the final assertion also shows that later
			// passes store no duplicates.
			Thread.Sleep(600);
			service.Stop();
			// Rows come sorted by Message: After, Before, Trigger, each exactly once, with no
			// Warning entry.
			Assert.Equal(new string[] { "After " + run, "Before " + run, "Trigger " + run }, Stored(run));
		}

		static List<string> Stored(string run)
		{
			List<string> messages = new List<string>();
			// Uses ODBC keyword syntax (UID/PWD) rather than the attribute form in Login.
			using (OdbcConnection con = new OdbcConnection("DSN=watchdog;UID=watchdog;PWD=watchdog"))
			{
				con.Open();
				OdbcCommand cmd = new OdbcCommand("SELECT Message FROM EventLogEntry WHERE Message LIKE ? ORDER BY Message", con);
				// ODBC parameters bind by position to the ? marker. The leading % matches any
				// prefix before the space and the run id.
				cmd.Parameters.AddWithValue("Message", "% " + run);
				using (OdbcDataReader reader = cmd.ExecuteReader())
				{
					while (reader.Read())
					{
						messages.Add(reader.GetString(0));
					}
				}
			}
			return messages;
		}
	}
}
