/*
 * Groups the actions of one target server, hands each the server's fault event, and starts or
 * stops them together under a lock on the list. StopChecked blocks until every action thread has
 * ended, then signals the end event.
 */
using System.Collections;
using System.Threading;
using ElneBex;
using ZennoTo.MonitoringManager.Configuration;

namespace ZennoTo.WatchdogService.Actions
{
	public class WSTargetServer
	{
		MMTargetServer m_targetServer;
		ManualResetEvent m_mreFault;
		ManualResetEvent m_mreEnd;
		Log m_log;
		ArrayList m_actions;

		public WSTargetServer(MMTargetServer ts, ManualResetEvent mreFault, ManualResetEvent mreEnd, ref Log log)
		{
			m_targetServer = ts;
			m_mreFault = mreFault;
			m_mreEnd = mreEnd;
			m_log = log;
			m_actions = new ArrayList();
		}

		public void AddAction(WSAction action)
		{
			// Actions receive the fault event only through this assignment, so it must happen
			// before Start.
			action.m_mreFault = m_mreFault;
			lock (m_actions.SyncRoot)
			{
				m_actions.Add(action);
			}
		}

		public void StartChecked()
		{
			lock (m_actions.SyncRoot)
			{
				foreach (WSAction a in m_actions)
				{
					a.Start();
				}
				m_log.Write((int)LogLevel.Information, string.Format("{0} (Target Server) : {1} actions are started.", m_targetServer.Name, m_actions.Count), "WSTargetServer::StartChecked");
			}
		}

		public void StopChecked()
		{
			lock (m_actions.SyncRoot)
			{
				foreach (WSAction a in m_actions)
				{
					a.Stop();
				}
				m_log.Write((int)LogLevel.Information, string.Format("{0} (Target Server) : {1} actions are stopped.", m_targetServer.Name, m_actions.Count), "WSTargetServer::StopChecked");
			}
			m_mreEnd.Set();
		}

		public void ClearAllActions()
		{
			// Threads are stopped and joined before the list is cleared, so no running action is
			// dropped.
			StopChecked();
			lock (m_actions.SyncRoot)
			{
				m_actions.Clear();
			}
		}
	}
}
