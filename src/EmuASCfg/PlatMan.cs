/*
 * Wraps a device platform manager so callers can attach to one named device and then copy files,
 * delete files or launch processes on it. Init creates the manager; GetConnection looks up the
 * platform, then the device, then attaches and keeps the connection. The file and launch methods
 * need that connection and return false until it exists. Every failure is sent to
 * EmulatorActiveSyncConfigurator.Err, and the method returns false or an empty string instead of
 * throwing.
 */
using System;
using cemgr;
using EmuASCfg;

namespace PlatMan
{
    public class PlatMan
    {
        /// <summary>
        /// Attach timeout passed to the platform manager.
        /// </summary>
        private const int CONNECTION_TIMEOUT = 50000;
        /// <summary>
        /// Process name passed to Attach when a device connection is opened.
        /// </summary>
        private const string ATTACH_PROCESS = "cemgr";

        public const string POCKETPC_PLATFORM_2003 = "POCKET PC 2003";
        public const string POCKETPC_EMULATOR_2003 = "POCKET PC 2003 EMULATOR";
        public const string SMARTPHONE_PLATFORM_2003 = "SMARTPHONE 2003";
        public const string SMARTPHONE_EMULATOR_2003 = "SMARTPHONE 2003 EMULATOR";

        private string CURRENT_PATH = System.Environment.CurrentDirectory;

        private IPMPlatformManager PlatformManager = null;
        /// <summary>
        /// Stays null until GetConnection attaches; CopyFile, DeleteFile and LaunchProcess all
        /// check it first.
        /// </summary>
        private IPMConnection DeviceConn = null;

        public PlatMan()
        {
            // If creation fails, PlatformManager stays null and later calls that use it report
            // an error.
            Init();
        }


        /// <summary>
        /// On failure the exception goes to the console rather than through Err, and
        /// PlatformManager keeps its earlier value, which is null on the first call.
        /// </summary>
        public void Init()
        {
            try
            {
                PlatformManager = new PlatformManagerClass();
            }
            catch (System.Exception theException)
            {
                System.Console.WriteLine("{0} Exception caught.", theException);
            }
        }

        /// <summary>
        /// Each lookup must succeed before the next one runs, and the first failure returns false.
        /// If Attach throws, DeviceConn keeps any earlier connection.
        /// </summary>
        public bool GetConnection(string PlatformName, string DeviceName)
        {
            IPMPlatform myPlatform = null;
            IPMRemoteDevice myDevice = null;

            if (PlatformManager == null) { Err("No platform manager available."); return false; }
            try { myPlatform = PlatformManager.GetPlatform(PlatformName); }
            catch { Err("Invalid Platform name: [" + PlatformName + "]"); return false; }
            try { myDevice = myPlatform.GetDevice(DeviceName); }
            catch { Err("Invalid Device name: [" + DeviceName + "]"); return false; }

            try { DeviceConn = myDevice.Attach(ATTACH_PROCESS, CONNECTION_TIMEOUT, null); }
            catch { Err("Unable to attach to specified device."); return false; }

            return true;
        }

        /// <summary>
        /// Any exception from the copy is caught and reported with its full text, so callers only
        /// see true or false.
        /// </summary>
        public bool CopyFile(string SourceFilename, string DestinationPath, bool Overwrite)
        {
            if (DeviceConn == null) { Err("No device connection established."); return false; }

            try { DeviceConn.FileCopy(SourceFilename, DestinationPath, Overwrite); }
            catch (System.Exception theException) { Err("Unable to copy file [" + SourceFilename + "] to destination [" + DestinationPath + "].\n" + theException.ToString()); return false; }

            return true;
        }
        public bool DeleteFile(string Filename)
        {
            if (DeviceConn == null) { Err("No device connection established."); return false; }

            try { DeviceConn.FileDelete(Filename); }
            catch (System.Exception theException) { Err("Unable to delete file [" + Filename + "].\n" + theException.ToString()); return false; }

            return true;
        }
        public bool LaunchProcess(string RemotePath, string CmdLine)
        {
            if (DeviceConn == null) { Err("No device connection established."); return false; }

            try { DeviceConn.Launch(RemotePath, CmdLine); }
            catch (System.Exception theException) { Err("Unable to launch process [" + RemotePath + "].\n" + theException.ToString()); return false; }

            return true;
        }

        /// <summary>
        /// Returns an empty string without the header when no manager exists, so callers cannot
        /// tell that case apart from an error by length alone.
        /// </summary>
        public string GetDevicesList()
        {
            string result = "";

            if (PlatformManager == null) { Err("No platform manager available."); return result; }
            result += "  Platforms   ---   Device\n";
            result += "  ===================================================================\n";
            IEnumVariant myPlatformEnum = PlatformManager.EnumPlatforms();
            // The enumerations are read from index 1 through Count inclusive. For example, two
            // platforms with three devices each give six quoted lines.
            for (int i = 1; i <= myPlatformEnum.Count; i++)
            {
                IPMPlatform myPlatform = (IPMPlatform)myPlatformEnum[i];
                IEnumVariant myDeviceEnum = myPlatform.EnumDevices();
                for (int j = 1; j <= myDeviceEnum.Count; j++)
                {
                    IPMRemoteDevice myDevice = (IPMRemoteDevice)myDeviceEnum[j];
                    result += "  \"" + myPlatform.Name + "\" \"" + myDevice.Name + "\"\n";
                }
            }
            result += "\n\n";

            return result;
        }
        /// <summary>
        /// Forwards to the configurator's shared debug output.
        /// </summary>
        private void Dbg(string dbg)
        {
            EmulatorActiveSyncConfigurator.Dbg(dbg);
        }

        private void Err(string err)
        {
            EmulatorActiveSyncConfigurator.Err(err);
        }
    }
}
