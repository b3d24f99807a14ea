using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace EmuASCfg.Tests
{
    /// <summary>
    /// Runs the built EmuASCfg.exe under Mono as a user does, against a platform tree and a
    /// registry of its own in a temporary folder.
    /// </summary>
    public class EmuASCfgTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so no two tests share a platform tree, working
        /// folder or registry.
        /// </summary>
        private readonly string temp = Path.Combine(Path.GetTempPath(), "emuascfg-" + Guid.NewGuid().ToString("N"));
        private string Root { get { return Path.Combine(temp, "root"); } }
        private string Work { get { return Path.Combine(temp, "work"); } }
        private string Registry { get { return Path.Combine(temp, "registry"); } }
        /// <summary>
        /// Mono keeps each registry key as a folder under MONO_REGISTRY_PATH, with the key's values
        /// in values.xml.
        /// </summary>
        private string KeyFolder { get { return Path.Combine(Registry, "LocalMachine", "software", "microsoft", "windows ce services"); } }

        public EmuASCfgTests()
        {
            Directory.CreateDirectory(Work);
            // The ActiveSync key must exist for the registry step to succeed. One failure case
            // deletes it.
            Directory.CreateDirectory(KeyFolder);
            Device("Pocket PC 2003", "Pocket PC 2003 Emulator");
            Device("Smartphone 2003", "Smartphone 2003 Emulator");
            // This platform has no devices, so listing must print no line for it.
            Directory.CreateDirectory(Path.Combine(Root, "Empty Platform"));
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        private string Device(string platform, string device)
        {
            return Directory.CreateDirectory(Path.Combine(Root, platform, device)).FullName;
        }

        private string Run(params string[] args)
        {
            ProcessStartInfo start = new ProcessStartInfo("mono")
            {
                Arguments = "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmuASCfg.exe") + "\" "
                    + string.Join(" ", args.Select(a => "\"" + a + "\"")),
                WorkingDirectory = Work,
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // This makes Mono ignore case and accept backslashes in paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["PLATMAN_ROOT"] = Root;
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            using (Process process = Process.Start(start))
            {
                // Output is read to the end before waiting, so a full pipe cannot block the child
                // process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Every run, including those that print usage or an error, must exit with 0.
                Assert.Equal(0, process.ExitCode);
                return output;
            }
        }

        private string[] WorkFiles()
        {
            return Directory.GetFiles(Work).Select(Path.GetFileName).OrderBy(f => f).ToArray();
        }

        private string RegistryValues()
        {
            return File.ReadAllText(Path.Combine(KeyFolder, "values.xml"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/X")]
        [InlineData("/PPC|POCKET PC 2003")]
        [InlineData("/sp|a|b|c")]
        public void WrongArgumentsPrintUsageAndConfigureNothing(string words)
        {
            // The empty string gives no arguments at all. Words are split on '|' because platform
            // names contain spaces.
            string[] args = words.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);

            string output = Run(args);

            Assert.Contains("Emulator ActiveSync Configuration Utility v1.0", output);
            Assert.Contains("Usage:", output);
            Assert.DoesNotContain("Connecting", output);
            Assert.Empty(Directory.GetFiles(Root, "*", SearchOption.AllDirectories));
            // With no arguments no cemgr.dll is written. With any argument, even a wrong one, it
            // is.
            Assert.Equal(args.Length == 0 ? new string[0] : new[] { "cemgr.dll" }, WorkFiles());
        }

        [Fact]
        public void ListShowsEachDeviceOfEachPlatformAndWritesCemgrDll()
        {
            Device("Pocket PC 2003", "Second Emulator");

            string output = Run("/l");

            // Device lines start with two spaces and a quote. They are sorted here, so the order
            // of listing is not asserted.
            string[] lines = output.Split('\n').Where(l => l.StartsWith("  \"")).ToArray();
            Assert.Equal(new[]
            {
                "  \"Pocket PC 2003\" \"Pocket PC 2003 Emulator\"",
                "  \"Pocket PC 2003\" \"Second Emulator\"",
                "  \"Smartphone 2003\" \"Smartphone 2003 Emulator\"",
            }, lines.OrderBy(l => l, StringComparer.Ordinal));
            Assert.Contains("Emulator ActiveSync Configuration Utility v1.0", output);
            string dll = Path.Combine(Work, "cemgr.dll");
            // The embedded library is padded to this minimum length.
            Assert.Equal(45056, new FileInfo(dll).Length);
            Assert.Equal("cemgr", AssemblyName.GetAssemblyName(dll).Name);
        }

        [Fact]
        public void PocketPcDefaultsConfigureRegistryAndDevice()
        {
            string device = Path.Combine(Root, "Pocket PC 2003", "Pocket PC 2003 Emulator");

            string output = Run("/PPC");

            Assert.Contains("Configuration complete.", output);
            // The expected text has a line break between the value name and its type.
            Assert.Contains("<value name=\"TreatRemoteAsLocal\"\ntype=\"int\">1</value>", RegistryValues());
            Assert.Contains("<value name=\"ConnectTypesAllowed\"\ntype=\"int\">12</value>", RegistryValues());
            Assert.Contains("<value name=\"SerialPort\"\ntype=\"string\">COM1</value>", RegistryValues());
            Assert.Equal("\\loadconfig.exe \\enable_ppc_registry.xml\n\\loadconfig.exe \\as.xml\n",
                File.ReadAllText(Path.Combine(device, "launch.log")));
            // The launches require the XML files on the device, so only launch.log remaining shows
            // they were deleted afterwards.
            Assert.Equal(new[] { "launch.log" }, Directory.GetFiles(device).Select(Path.GetFileName));
            Assert.Equal(new[] { "cemgr.dll" }, WorkFiles());
        }

        [Fact]
        public void SmartphoneWithNamedPlatformSkipsEnableDocument()
        {
            string device = Device("My Smartphone", "Phone Emulator");

            // Lower-case names against mixed-case folders check that lookup ignores case.
            string output = Run("/SP", "my smartphone", "phone emulator");

            Assert.Contains("Configuration complete.", output);
            Assert.Contains("<value name=\"TreatRemoteAsLocal\"\ntype=\"int\">1</value>", RegistryValues());
            Assert.Equal("\\loadconfig.exe \\as.xml\n", File.ReadAllText(Path.Combine(device, "launch.log")));
            Assert.Equal(new[] { "launch.log" }, Directory.GetFiles(device).Select(Path.GetFileName));
            Assert.Equal(new[] { "cemgr.dll" }, WorkFiles());
        }

        [Theory]
        [InlineData("/PPC", "NO PLATFORM", "POCKET PC 2003 EMULATOR", true, "ERROR: Invalid Platform name: [NO PLATFORM]")]
        [InlineData("/SP", "SMARTPHONE 2003", "NO DEVICE", true, "ERROR: Invalid Device name: [NO DEVICE]")]
        [InlineData("/PPC", "POCKET PC 2003", "POCKET PC 2003 EMULATOR", false, "ERROR: Unable to set ActiveSync registry value.")]
        public void FailedStepStopsTheRunBeforeAnythingIsWrittenOrCopied(string type, string platform, string device, bool activeSyncKey, string error)
        {
            // Without the key folder, the registry write fails.
            if (!activeSyncKey)
                Directory.Delete(KeyFolder);

            string output = Run(type, platform, device);

            Assert.Contains(error, output);
            Assert.DoesNotContain("Creating XML files", output);
            // No file under the root means nothing was copied or launched.
            Assert.Empty(Directory.GetFiles(Root, "*", SearchOption.AllDirectories));
            Assert.Equal(new[] { "cemgr.dll" }, WorkFiles());
        }
    }
}
