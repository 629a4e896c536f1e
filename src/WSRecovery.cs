/*
 * Carries out one recovery for a failed action, returns whether it succeeded and writes details
 * into the ActionResult message. Reboot writes a reboot.request handover and signals the shared
 * fault event before running shutdown. ServiceRestart runs net stop then net start, ProcessStart
 * launches a program, Custom calls a class loaded from a DLL, and None does nothing and succeeds.
 */
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.Interop;
using ZennoTo.WatchdogService.Configuration;
using ZennoTo.WatchdogService.Actions;
using ZennoTo.MonitoringManager.Configuration;
using ZennoTo.MonitoringManager.Recoveries;

namespace ZennoTo.WatchdogService.Recoveries
{
	public class WSRecovery
	{
		MMRecovery m_recovery;
		MMTargetServer m_targetServer;
		ManualResetEvent m_mreFault;
		Log m_log;

		public WSRecovery(MMRecovery recovery, MMTargetServer ts, ManualResetEvent mreFault, ref Log log)
		{
			m_recovery = recovery;
			m_targetServer = ts;
			m_mreFault = mreFault;
			m_log = log;
		}

		public bool Execute(ResultGeneral result, ActionResult detail)
		{
			m_log.Write((int)LogLevel.Information, string.Format("{0} (Action) in {1} (TargetServer) : Recovery {2} is started.", result.ActionName, result.ServerName, m_recovery.RecoveryType), "WSRecovery::Execute");
			switch (m_recovery.RecoveryType)
			{
				case RecoveryType.Reboot:
					{
						RecoveryHandover rh = new RecoveryHandover();
						rh.FileName = "reboot.request";
						RecoveryHandoverGeneral rhg = new RecoveryHandoverGeneral();
						rhg.ServerName = result.ServerName;
						rhg.ActionName = result.ActionName;
						rhg.ActionType = result.ActionType;
						rhg.ActionDirection = result.ActionDirection;
						rhg.RecoveryName = m_recovery.RecoveryType.ToString();
						rh.WriteRecoveryHandover(rhg);
						m_mreFault.Set();
						// Windows takes "/r /t 0" and other systems "-r now"; success means
						// shutdown exited with code 0.
						return Run("shutdown", TargetServerOSType.Windows == m_targetServer.OSType ? "/r /t 0" : "-r now", detail);
					}
				case RecoveryType.ProcessStart:
					{
						MMRecoveryProcessStart rps = (MMRecoveryProcessStart)m_recovery;
						// Returns true once the program is launched; on Windows it first waits up
						// to WaitTime ms, which int.Parse requires to be numeric.
						using (Process p = Process.Start(rps.Process, rps.Argument))
						{
							if (TargetServerOSType.Windows == rps.OSType)
							{
								p.WaitForExit(int.Parse(rps.WaitTime));
							}
							detail.Message = string.Format("{0} {1} is started.", rps.Process, rps.Argument);
						}
						return true;
					}
				case RecoveryType.ServiceRestart:
					{
						MMRecoveryServiceRestart rsr = (MMRecoveryServiceRestart)m_recovery;
						// The stop result is ignored so an already stopped service still gets
						// started; only the start's exit code decides success, and both outputs
						// accumulate in the message.
						Run("net", string.Format("stop \"{0}\"", rsr.ServiceName), detail);
						return Run("net", string.Format("start \"{0}\"", rsr.ServiceName), detail);
					}
				case RecoveryType.Custom:
					{
						MMRecoveryCustom rc = (MMRecoveryCustom)m_recovery;
						ICustomRecovery recovery = (ICustomRecovery)Assembly.LoadFrom(WSAction.FullPath(rc.DLL)).CreateInstance(rc.ClassName);
						detail.Message = string.Format("{0} in {1}", rc.ClassName, rc.DLL);
						return recovery.ExecuteRecovery(m_targetServer.IPAddress);
					}
				default:
					return true;
			}
		}

		private bool Run(string fileName, string arguments, ActionResult detail)
		{
			ProcessStartInfo psi = new ProcessStartInfo(fileName, arguments);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			using (Process p = Process.Start(psi))
			{
				// Output is read to the end before WaitForExit so a full redirect pipe cannot
				// block the child.
				detail.Message += p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				m_log.Write((int)LogLevel.Information, string.Format("{0} {1} : ExitCode={2} : {3}", fileName, arguments, p.ExitCode, detail.Message), "WSRecovery::Run");
				return 0 == p.ExitCode;
			}
		}
	}
}
