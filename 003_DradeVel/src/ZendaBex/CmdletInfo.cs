/*
 * Captures the executing assembly's path, file version and assembly version at construction, and
 * ToString prints them on one line. A failed file-version read leaves FileVersion null without
 * stopping construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace ZendaBex
{
	class CmdletInfo
	{
		public String Path { get; private set; }

		public String FileVersion { get; private set; }

		public Version AssemblyVersion { get; private set; }

		public CmdletInfo()
		{
			Assembly assembly = Assembly.GetExecutingAssembly();
			string path = assembly.Location;
			Path = path;
			try
			{
				FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(path);
				FileVersion = fileVersion.FileVersion;
			}
			catch
			{
				// isn't critical for our function
			}
			AssemblyVersion = assembly.GetName().Version;
		}

		public override String ToString()
		{
			return String.Format("Path:'{0}', FileVersion: '{1}', AssemblyVersion:'{2}'", Path, FileVersion, AssemblyVersion.ToString());
		}
	}
}
