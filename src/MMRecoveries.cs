/*
 * Recovery settings, one subclass per RecoveryType; each constructor fixes its kind in the
 * read-only RecoveryType so WSRecovery can switch on it and cast to the matching subclass.
 */
using ZennoTo.BaseComponents;

namespace ZennoTo.MonitoringManager.Recoveries
{
	public abstract class MMRecovery
	{
		public readonly RecoveryType RecoveryType;

		protected MMRecovery(RecoveryType type)
		{
			RecoveryType = type;
		}
	}

	public class MMRecoveryNone : MMRecovery
	{
		public MMRecoveryNone() : base(RecoveryType.None)
		{
		}
	}

	public class MMRecoveryReboot : MMRecovery
	{
		public MMRecoveryReboot() : base(RecoveryType.Reboot)
		{
		}
	}

	public class MMRecoveryProcessStart : MMRecovery
	{
		public TargetServerOSType OSType;
		public string Process;
		public string Argument;
		/// <summary>
		/// Held as text; WSRecovery parses it with int.Parse as milliseconds and waits only when
		/// OSType is Windows.
		/// </summary>
		public string WaitTime;
		public string WindowStyle;

		public MMRecoveryProcessStart() : base(RecoveryType.ProcessStart)
		{
		}
	}

	public class MMRecoveryServiceRestart : MMRecovery
	{
		public string ServiceName;

		public MMRecoveryServiceRestart() : base(RecoveryType.ServiceRestart)
		{
		}
	}

	public class MMRecoveryCustom : MMRecovery
	{
		public string DLL;
		public string ClassName;

		public MMRecoveryCustom() : base(RecoveryType.Custom)
		{
		}
	}
}
