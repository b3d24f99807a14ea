using System.IO;
using EmuASCfg;

namespace LoadConfigExe
{
	partial class LoadConfigExe
	{
		/// <summary>
		/// Constructor does nothing; instances carry no state of their own here.
		/// </summary>
		public LoadConfigExe()
		{
		}

		/// <summary>
		/// Writes loadconfig.exe, embedded at build time, into the working folder.
		/// </summary>
		public static void GenerateLoadConfigExe()
		{
			File.WriteAllBytes("loadconfig.exe", cemgrGenerator.cemgrGenerator.ReadResource("loadconfig.exe", 0));
		}
	}
}
