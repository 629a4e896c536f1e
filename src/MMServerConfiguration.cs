/*
 * Loads the monitoring XML into typed objects: the WatchdogService element and each TargetServer
 * with its Action children become instances whose fields or properties are set from same-named
 * attributes. All new objects are built before WatchdogService and ServerInfo are replaced, so a
 * read that throws leaves the previous settings in place.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using ElneBex;
using ZennoTo.BaseComponents;
using ZennoTo.MonitoringManager.Actions;

namespace ZennoTo.MonitoringManager.Configuration
{
	public class MMWatchdogService
	{
		public string Name;
		public string IPAddress;
		public IPAddressType IPAddressType;
		public int Port;
		public int PollingInterval = 10000;
		public int Control = 1;
	}

	public class MMTargetServer
	{
		public string Name;
		public string IPAddress;
		public IPAddressType IPAddressType;
		public int Port;
		public string Type;
		public TargetServerOSType OSType;
		public int RebootWaitingTime;
		public ArrayList ActionList = new ArrayList();
	}

	public class MMServerConfiguration
	{
		Log m_log;
		public string FolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		public string FileName;
		public MMWatchdogService WatchdogService = new MMWatchdogService();
		/// <summary>
		/// Keyed by target server name in document order; a duplicate name makes
		/// OrderedDictionary.Add throw and aborts the read.
		/// </summary>
		public OrderedDictionary ServerInfo = new OrderedDictionary();

		public MMServerConfiguration(ref Log log)
		{
			m_log = log;
		}

		public void ReadSettings()
		{
			string path = Path.Combine(FolderPath, FileName);
			XmlDocument doc = new XmlDocument();
			doc.Load(path);
			MMWatchdogService ws = new MMWatchdogService();
			// Without a WatchdogService element, SelectSingleNode yields null and SetMembers
			// throws when it reads the attributes.
			SetMembers(ws, (XmlElement)doc.DocumentElement.SelectSingleNode("WatchdogService"));
			OrderedDictionary servers = new OrderedDictionary();
			foreach (XmlElement e in doc.DocumentElement.SelectNodes("TargetServer"))
			{
				MMTargetServer ts = new MMTargetServer();
				SetMembers(ts, e);
				foreach (XmlElement ae in e.SelectNodes("Action"))
				{
					// The Type attribute picks the class, e.g. Type="Port" creates MMActionPort;
					// an unknown name throws because GetType is told to throw.
					MMAction a = (MMAction)Activator.CreateInstance(Type.GetType("ZennoTo.MonitoringManager.Actions.MMAction" + ae.GetAttribute("Type"), true));
					SetMembers(a, ae);
					ts.ActionList.Add(a);
				}
				servers.Add(ts.Name, ts);
			}
			WatchdogService = ws;
			ServerInfo = servers;
			m_log.Write((int)LogLevel.Information, string.Format("Server Configuration is read : {0}", path), "MMServerConfiguration::ReadSettings");
		}

		private static void SetMembers(object o, XmlElement e)
		{
			foreach (XmlAttribute at in e.Attributes)
			{
				FieldInfo f = o.GetType().GetField(at.Name);
				PropertyInfo p = o.GetType().GetProperty(at.Name);
				if (null == f && null == p)
				{
					throw new FormatException(string.Format("Unknown attribute {0} in {1}", at.Name, e.Name));
				}
				Type t = (null != f) ? f.FieldType : p.PropertyType;
				// Enums parse by member name, other types convert with invariant culture so
				// numbers read the same on any locale; an attribute with no public member of that
				// name throws FormatException.
				object v = t.IsEnum ? Enum.Parse(t, at.Value) : Convert.ChangeType(at.Value, t, CultureInfo.InvariantCulture);
				if (null != f)
				{
					f.SetValue(o, v);
				}
				else
				{
					p.SetValue(o, v, null);
				}
			}
		}
	}
}
