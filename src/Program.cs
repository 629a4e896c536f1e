/*
 * Runs WatchdogPassiveService under the ServiceBase service host.
 */
namespace WatchdogPassiveService
{
	static class Program
	{
		static void Main()
		{
			System.ServiceProcess.ServiceBase.Run(new WatchdogPassiveService());
		}
	}
}
