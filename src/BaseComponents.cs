/*
 * Shared enums and plain data holders used by the monitoring and recovery code: kinds of action,
 * direction, recovery, OS, address and result, the record that identifies a reported action, and
 * its message carrier.
 */
namespace ZennoTo.BaseComponents
{
	public enum ActionType
	{
		Ping,
		Port,
		Web,
		Database,
		Hardware,
		EventLog,
		Process,
		Custom
	}

	public enum ActionDirection
	{
		Active,
		Passive
	}

	public enum RecoveryType
	{
		None,
		Reboot,
		ProcessStart,
		ServiceRestart,
		Custom
	}

	public enum TargetServerOSType
	{
		Windows,
		Linux,
		Other
	}

	public enum IPAddressType
	{
		IPv4,
		IPv6
	}

	public enum ActionResultType
	{
		Success,
		Failure,
		RecoveryCompletion,
		RecoveryFailure
	}

	public class ResultGeneral
	{
		public string ServerName;
		public string ActionName;
		public ActionType ActionType;
		public ActionDirection ActionDirection;
	}

	public class ActionResult
	{
		public string Message;
	}
}

namespace ZennoTo.Interop
{
	public interface ICustomAction
	{
		/// <summary>
		/// Returns true when the check passes; WSActionCustom turns false into a Failure result.
		/// </summary>
		bool ExecuteAction(string ipAddress);
	}

	public interface ICustomRecovery
	{
		bool ExecuteRecovery(string ipAddress);
	}
}
