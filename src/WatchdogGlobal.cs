/*
 * Process-wide settings and the result reporter used by every action thread. WriteResult formats
 * one comma-separated line and logs it at Information level. It then sends the line, with the end
 * marker appended, over a new TCP connection to the configured watchdog service; a send failure is
 * only logged.
 */
using System;
using System.Net.Sockets;
using System.Text;
using ElneBex;
using ZennoTo.BaseComponents;

namespace ZennoTo.WatchdogService.Global
{
	public static class WatchdogGlobal
	{
		public static Log g_log;
		public static ActionDirection g_serviceActionDirection;
		public static object g_notifierMai;
		public static byte[] g_bytesEOFSHA;
		public static string g_stringEOFSHA;
		public static string g_watchdogServiceName;
		public static string g_watchdogServiceIPAddress;
		public static IPAddressType g_watchdogServiceIPAddressType;
		public static int g_watchdogServicePort;

		public static void WriteResult(ActionResultType type, int count, string data, ResultGeneral result, ActionResult detail, ref Log log)
		{
			// Example: "ServerName=Target, ActionName=Closed, ActionType=Port,
			// ActionDirection=Passive, Result=Failure, Count=1, Data=, Message=..."; tests match
			// on these exact fragments.
			string line = string.Format("ServerName={0}, ActionName={1}, ActionType={2}, ActionDirection={3}, Result={4}, Count={5}, Data={6}, Message={7}"
				, result.ServerName
				, result.ActionName
				, result.ActionType.ToString()
				, result.ActionDirection.ToString()
				, type.ToString()
				, count.ToString()
				, data
				, detail.Message
				);
			log.Write((int)LogLevel.Information, line, "WatchdogGlobal::WriteResult");
			try
			{
				using (TcpClient client = new TcpClient(IPAddressType.IPv6 == g_watchdogServiceIPAddressType ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork))
				{
					client.Connect(g_watchdogServiceIPAddress, g_watchdogServicePort);
					// The receiver finds the end of the text by this marker, as
					// DataReceiverTargetServer does.
					byte[] bytes = Encoding.UTF8.GetBytes(line + g_stringEOFSHA);
					client.GetStream().Write(bytes, 0, bytes.Length);
				}
			}
			catch (Exception e)
			{
				log.Write((int)LogLevel.Error, string.Format("Result cannot be sent to {0} : {1}", g_watchdogServiceName, e.Message), "WatchdogGlobal::WriteResult");
			}
		}
	}
}
