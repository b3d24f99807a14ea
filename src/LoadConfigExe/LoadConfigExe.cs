using ActiveSyncIDL;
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
	}
}
