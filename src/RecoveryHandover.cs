/*
 * Saves and loads a RecoveryHandoverGeneral as XML in the file named by FileName in the
 * executable's folder, so the details of a recovery such as a reboot can be read back later.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using ZennoTo.BaseComponents;

namespace ZennoTo.WatchdogService.Configuration
{
	public class RecoveryHandoverGeneral
	{
		public string ServerName;
		public string ActionName;
		public ActionType ActionType;
		public ActionDirection ActionDirection;
		public string RecoveryName;
	}

	public class RecoveryHandover
	{
		public string FolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		public string FileName;

		public RecoveryHandoverGeneral ReadRecoveryHandover()
		{
			using (FileStream fs = File.OpenRead(Path.Combine(FolderPath, FileName)))
			{
				return (RecoveryHandoverGeneral)new XmlSerializer(typeof(RecoveryHandoverGeneral)).Deserialize(fs);
			}
		}

		public void WriteRecoveryHandover(RecoveryHandoverGeneral rhg)
		{
			// File.Create truncates any earlier file, so only the latest handover is kept.
			using (FileStream fs = File.Create(Path.Combine(FolderPath, FileName)))
			{
				new XmlSerializer(typeof(RecoveryHandoverGeneral)).Serialize(fs, rhg);
			}
		}
	}
}
