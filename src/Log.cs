/*
 * File logger shared between processes through a named mutex; nothing is written until ReadConfig
 * supplies a FilePath. ReadConfig reads key=value lines, resolving FilePath relative to the config
 * file's folder and taking Level as the highest level number kept.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace ElneBex
{
	public enum LogLevel
	{
		Error = 1,
		Warning,
		Information
	}

	public class Log
	{
		Mutex m_mutex;
		string m_filePath;
		int m_level;

		public Log(string mutexName)
		{
			m_mutex = new Mutex(false, mutexName);
			m_level = (int)LogLevel.Information;
		}

		public void ReadConfig(string path)
		{
			if (!File.Exists(path))
			{
				return;
			}
			foreach (string line in File.ReadAllLines(path))
			{
				// A split limit of 2 keeps any '=' inside the value; lines without '=' or with
				// other keys are ignored.
				string[] kv = line.Split(new char[] { '=' }, 2);
				int level;
				if ("FilePath" == kv[0].Trim() && 2 == kv.Length)
				{
					m_filePath = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), kv[1].Trim());
				}
				else if ("Level" == kv[0].Trim() && 2 == kv.Length && int.TryParse(kv[1], out level))
				{
					m_level = level;
				}
			}
		}

		public void Write(int level, string message)
		{
			Write(level, message, null);
		}

		public void Write(int level, string message, string source)
		{
			// Lower numbers are more severe: with Level=2, Error(1) and Warning(2) are written and
			// Information(3) is dropped.
			if (level > m_level || null == m_filePath)
			{
				return;
			}
			m_mutex.WaitOne();
			try
			{
				File.AppendAllText(m_filePath, string.Format("{0} [{1}] {2}{3}{4}", DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff"), (LogLevel)level, source, null == source ? "" : " : ", message) + Environment.NewLine);
			}
			finally
			{
				m_mutex.ReleaseMutex();
			}
		}

		public void WriteVersion()
		{
			AssemblyName name = Assembly.GetExecutingAssembly().GetName();
			Write((int)LogLevel.Information, string.Format("{0} Version {1}", name.Name, name.Version));
		}
	}
}
