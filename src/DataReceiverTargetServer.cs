/*
 * Receives configuration text over TCP and saves it as passive_server.config beside the running
 * assembly. ListenV4 or ListenV6 starts a listener and hands it to a background thread that
 * accepts connections one at a time, forever. Each transfer is read until the shared end marker
 * appears or the peer closes. Errors are logged without stopping the loop, and each accepted
 * transfer overwrites the previous file.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using ElneBex;
using ZennoTo.WatchdogService.Global;

namespace ZennoTo.WatchdogService.DataTransfer
{
	public class DataReceiverTargetServer
	{
		Log m_log;

		public DataReceiverTargetServer(ref Log log)
		{
			m_log = log;
		}

		public void ListenV4(int port)
		{
			Listen(IPAddress.Any, port);
		}

		public void ListenV6(int port)
		{
			Listen(IPAddress.IPv6Any, port);
		}

		private void Listen(IPAddress address, int port)
		{
			TcpListener listener;
			try
			{
				listener = new TcpListener(address, port);
				if (AddressFamily.InterNetworkV6 == address.AddressFamily)
				{
					// Limits this socket to IPv6 so that a ListenV4 on the same port can bind
					// alongside it.
					listener.Server.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, true);
				}
				listener.Start();
			}
			catch (Exception e)
			{
				m_log.Write((int)LogLevel.Error, string.Format("Receiver cannot listen on {0} port {1} : {2}", address, port, e.Message), "DataReceiverTargetServer::Listen");
				// On failure no receive thread starts for this address.
				return;
			}
			Thread th = new Thread(Receive);
			th.IsBackground = true;
			th.Start(listener);
			m_log.Write((int)LogLevel.Information, string.Format("Receiver is listening on {0}", listener.LocalEndpoint), "DataReceiverTargetServer::Listen");
		}

		private void Receive(object listener)
		{
			while (true)
			{
				try
				{
					using (TcpClient client = ((TcpListener)listener).AcceptTcpClient())
					{
						NetworkStream ns = client.GetStream();
						MemoryStream ms = new MemoryStream();
						byte[] buffer = new byte[4096];
						string text = "";
						int n;
						// All bytes received so far are decoded again after each read, so a marker
						// or multibyte character split between two reads is still found.
						while (0 > text.IndexOf(WatchdogGlobal.g_stringEOFSHA) && 0 < (n = ns.Read(buffer, 0, buffer.Length)))
						{
							ms.Write(buffer, 0, n);
							text = Encoding.UTF8.GetString(ms.ToArray());
						}
						int index = text.IndexOf(WatchdogGlobal.g_stringEOFSHA);
						if (0 > index)
						{
							m_log.Write((int)LogLevel.Error, string.Format("Transfer from {0} has no end marker and is ignored.", client.Client.RemoteEndPoint), "DataReceiverTargetServer::Receive");
							// The using block still disposes the client before the next accept.
							continue;
						}
						string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "passive_server.config");
						File.WriteAllText(path, text.Substring(0, index));
						m_log.Write((int)LogLevel.Information, string.Format("Server Configuration is received from {0} : {1}", client.Client.RemoteEndPoint, path), "DataReceiverTargetServer::Receive");
					}
				}
				catch (Exception e)
				{
					m_log.Write((int)LogLevel.Error, string.Format("Error : {0}", e.Message), "DataReceiverTargetServer::Receive");
				}
			}
		}
	}
}
