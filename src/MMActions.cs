/*
 * Configuration records, one per monitored action, filled from XML attributes by member name; each
 * subclass name ends with the action's Type attribute. Most kinds default ThresholdCount to 1,
 * while EventLog and Process carry no threshold.
 */
using System;
using System.Collections;
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Actions
{
	public abstract class MMAction
	{
		public ActionType Type;
		public string Name;
		public int Validity;
		public int CheckInterval;
		public ActionDirection Direction;
		public string Recovery;
		public DateTime LastUpdate;
		public RecoveryType RecoveryType;
		/// <summary>
		/// Kept in step with RecoveryInformation only when the string is assigned through the
		/// property.
		/// </summary>
		public ArrayList RecoveryInfoList = new ArrayList();
		string m_recoveryInformation = "";

		public string RecoveryInformation
		{
			get
			{
				return m_recoveryInformation;
			}
			set
			{
				m_recoveryInformation = value;
				// An empty string gives an empty list rather than one empty entry: "a|b" gives [a,
				// b] and "" gives [].
				RecoveryInfoList = new ArrayList("" == value ? new string[0] : value.Split('|'));
			}
		}
	}

	public class MMActionPing : MMAction
	{
		public int ThresholdCount = 1;
	}

	public class MMActionPort : MMAction
	{
		public int ThresholdCount = 1;
		public int PortNumber;
	}

	public class MMActionWeb : MMAction
	{
		public int ThresholdCount = 1;
		public string URL;
	}

	public class MMActionDatabase : MMAction
	{
		public int ThresholdCount = 1;
		public string DSN;
		public string User;
		public string Password;
		/// <summary>
		/// 0 makes the database check also count rows in Table; any other value only opens the
		/// connection.
		/// </summary>
		public int ConnectionOnly;
		public string Table;
		public int ConnectionTimeout;
		public int CommandTimeout;
	}

	public class MMActionHardware : MMAction
	{
		public int ThresholdCount = 1;
		public int CPUThreshold;
		public int RAMThreshold;
		public int HDDThreshold;
	}

	public class MMActionEventLog : MMAction
	{
		public int EventError;
		public int EventWarning;
		public int EventInformation;
		public int LogApplication;
		public int LogSecurity;
		public int LogSystem;
		public string DSN;
		public string User;
		public string Password;
		public int ConnectionTimeout;
		public int CommandTimeout;
		public int InitialTimeSpan;
		public string RecoveryTriggerInformation;
	}

	public class MMActionProcess : MMAction
	{
		public string Process;
		public int Number;
	}

	public class MMActionCustom : MMAction
	{
		public int ThresholdCount = 1;
		public string DLL;
		public string ClassName;
	}
}
