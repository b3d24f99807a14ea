// Stand-in for the platform manager library (cemgr), which drives emulated devices and is not to
// be had here. Platforms are the folders under the folder that the environment variable
// PLATMAN_ROOT names; a platform's devices are the folders inside it; a device's folder stands for
// its file system. Nothing is executed on a device: a launch is only recorded in its launch.log.
using System;
using System.IO;

namespace cemgr
{
    public interface IEnumVariant
    {
        int Count { get; }
        object this[int index] { get; }
    }

    public interface IPMPlatformManager
    {
        IPMPlatform GetPlatform(string name);
        IEnumVariant EnumPlatforms();
    }

    public interface IPMPlatform
    {
        string Name { get; }
        IPMRemoteDevice GetDevice(string name);
        IEnumVariant EnumDevices();
    }

    public interface IPMRemoteDevice
    {
        string Name { get; }
        IPMConnection Attach(string process, int timeout, object options);
    }

    public interface IPMConnection
    {
        void FileCopy(string desktopPath, string devicePath, bool overwrite);
        void FileDelete(string devicePath);
        void Launch(string devicePath, string commandLine);
    }

    /// <summary>
    /// The sub-folders of one folder, indexed from 1 to Count inclusive.
    /// </summary>
    internal class FolderEnum : IEnumVariant
    {
        private readonly string[] folders;
        private readonly Func<string, object> make;

        public FolderEnum(string parent, Func<string, object> make)
        {
            folders = Directory.GetDirectories(parent);
            Array.Sort(folders, StringComparer.OrdinalIgnoreCase);
            this.make = make;
        }

        public int Count { get { return folders.Length; } }
        public object this[int index] { get { return make(folders[index - 1]); } }

        /// <summary>
        /// Finds a sub-folder by name without regard to case; throws where there is none.
        /// </summary>
        public static string Find(string parent, string name)
        {
            foreach (string folder in Directory.GetDirectories(parent))
                if (string.Equals(Path.GetFileName(folder), name, StringComparison.OrdinalIgnoreCase))
                    return folder;
            throw new ArgumentException("No such folder: [" + name + "] in [" + parent + "]");
        }
    }

    public class PlatformManagerClass : IPMPlatformManager
    {
        private readonly string root = Environment.GetEnvironmentVariable("PLATMAN_ROOT");

        /// <summary>
        /// Fails as the real manager does when its platform tools are missing: here, when
        /// PLATMAN_ROOT names no folder.
        /// </summary>
        public PlatformManagerClass()
        {
            if (!Directory.Exists(root))
                throw new InvalidOperationException("No platform folder: PLATMAN_ROOT=[" + root + "]");
        }

        public IPMPlatform GetPlatform(string name)
        {
            return new Platform(FolderEnum.Find(root, name));
        }

        public IEnumVariant EnumPlatforms()
        {
            return new FolderEnum(root, folder => new Platform(folder));
        }
    }

    internal class Platform : IPMPlatform
    {
        private readonly string folder;

        public Platform(string folder) { this.folder = folder; }

        public string Name { get { return Path.GetFileName(folder); } }

        public IPMRemoteDevice GetDevice(string name)
        {
            return new Device(FolderEnum.Find(folder, name));
        }

        public IEnumVariant EnumDevices()
        {
            return new FolderEnum(folder, device => new Device(device));
        }
    }

    internal class Device : IPMRemoteDevice, IPMConnection
    {
        private readonly string folder;

        public Device(string folder) { this.folder = folder; }

        public string Name { get { return Path.GetFileName(folder); } }

        public IPMConnection Attach(string process, int timeout, object options)
        {
            return this;
        }

        /// <summary>
        /// Maps a device path such as \as.xml to that file in the device's folder.
        /// </summary>
        private string Local(string devicePath)
        {
            return Path.Combine(folder, devicePath.TrimStart('\\').Replace('\\', Path.DirectorySeparatorChar));
        }

        public void FileCopy(string desktopPath, string devicePath, bool overwrite)
        {
            File.Copy(desktopPath, Local(devicePath), overwrite);
        }

        public void FileDelete(string devicePath)
        {
            File.Delete(Local(devicePath));
        }

        public void Launch(string devicePath, string commandLine)
        {
            if (!File.Exists(Local(devicePath)))
                throw new FileNotFoundException("Program not on the device: [" + devicePath + "]");
            File.AppendAllText(Path.Combine(folder, "launch.log"), devicePath + " " + commandLine + "\n");
        }
    }
}
