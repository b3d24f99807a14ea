using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using PlatMan;
using LoadConfigExe;

namespace EmuASCfg
{
	internal class EmulatorActiveSyncConfigurator
	{
		private const int PLATFORM_PPC = 0;
		private const int PLATFORM_SP  = 1;
		
		//--------------------------------------------
		// File names
		//--------------------------------------------
		private static string CURRENT_DIR                 = Environment.CurrentDirectory + "\\";
		private const string  PPC_ENABLE_XML_FILE         = "enable_ppc_registry.xml";
		private const string  AS_PROVISIONING_XML_FILE    = "as.xml";
        private const string  LOADCONFIG                  = "loadconfig.exe";


		//--------------------------------------------
		// Dirs on device
		//--------------------------------------------
		private const string TARGETDIR = "\\";
		private const string ACTIVESYNC_PROCESS = @"\Windows\repllog.exe";


		//--------------------------------------------
		// Main()
		//--------------------------------------------
		[STAThread]
		static void Main( string[] args )
		{
            // If no command line terms specified, display usage
			if ( args.Length <= 0 )
			{
				// Any non-empty first argument other than /L, /PPC or /SP also reaches the usage
				// text through the default case.
				Display( GetUsageText() );
			}
			else
			{
                // Generate cemgr.dll
                cemgrGenerator.cemgrGenerator.GenerateCEmgrDll();
                
                // Create PlatMan object
                PlatMan.PlatMan pm = new PlatMan.PlatMan();

                // capitalize all arguments
                for (int i = 0; i < args.Length; i++) 
                    args[i] = args[i].ToUpper();

                // Check command line terms
				switch( args[0] )
				{
				// list platforms
					case "/L":
						DisplayHeader();
						Display( pm.GetDevicesList() );
						break;

				// emulator pocket pc 2003
					case "/PPC":
						// Only 1 or 3 arguments are accepted. Giving just a platform with no
						// device falls through to the usage text.
						if (args.Length == 1)
						{
							ConfigureActiveSync( pm, 
								PlatMan.PlatMan.POCKETPC_PLATFORM_2003,
                                PlatMan.PlatMan.POCKETPC_EMULATOR_2003,
								PLATFORM_PPC );
						}
						else if ( args.Length == 3 )
						{
							// Custom names keep the platform type from the switch, so a PPC-based
							// image still gets the registry-enable step.
							ConfigureActiveSync( pm, 
								args[1],
								args[2],
								PLATFORM_PPC );
						}
						else
                        {
							Display( GetUsageText() );
                        }
					break;

				// emulator smartphone 2003
					case "/SP":
						if (args.Length == 1)
						{
							ConfigureActiveSync( pm, 
								PlatMan.PlatMan.SMARTPHONE_PLATFORM_2003,
                                PlatMan.PlatMan.SMARTPHONE_EMULATOR_2003,
								PLATFORM_SP );
						}
						else if ( args.Length == 3 )
						{
							ConfigureActiveSync( pm, 
								args[1],
								args[2],
								PLATFORM_SP );
						}
						else
                        {
							Display( GetUsageText() );
                        }
					break;
					
				// catch all for all other args
					default: 
						Display( GetUsageText() );
						break;
				}
			} //else
		} //Main
	
		#region Core
		/// <summary>
		/// PlatformID selects the extra Pocket PC steps. Any value other than PLATFORM_PPC is
		/// treated as a platform without the registry-enable document.
		/// </summary>
		private static void ConfigureActiveSync( PlatMan.PlatMan PlatformManager, 
			                                     string PlatformName, 
												 string DeviceName,
												 int PlatformID)
		{
			DisplayHeader();
			Display("Connecting to specified device [Platform:"+PlatformName+", Device:"+DeviceName+"]...");
			// Every step below stops at its first failure without undoing earlier steps, so a
			// failed run can leave registry values set and files on the device or in the current
			// directory. Rerunning is possible because copies pass true for the overwrite flag and
			// the files are recreated.
			if ( PlatformManager.GetConnection(PlatformName, DeviceName) == false )
			{
				return;
			}

			Display("Setting local ActiveSync registry settings...");
            // Create entries in the OS registry that assumes an ActiveSync-compatible device is 
			// hard-wired to the COM1 port of the machine it is running under.
			if ( AddTreatRemoteAsLocalKey() == false )
			{
				return;
			}
            
            // Write LoadConfig.exe locally
            LoadConfigExe.LoadConfigExe.GenerateLoadConfigExe();

			Display("Creating XML files for device provisioning...");
			// Write .XML file for registry provisioning
			if (CreateASProvisioningXMLFile() == false)
			{
				return;
			}
            // Create "writable" registry key for PPC 2003
			if (PlatformID == PLATFORM_PPC)
			{
				Display("Creating XML file to enable PPC device for provisioning...");
				if (CreatePPCRegEnableXMLFile() == false)
				{
					return;
				}
			}

			Display("Deploying XML provisioning files and tools...");

			// Copy Loadconfig.exe to the emulated device
			if ( PlatformManager.CopyFile(CURRENT_DIR + LOADCONFIG, 
				TARGETDIR + LOADCONFIG, 
				true) == false )
			{
				return;
			}

            // Copy ActiveSync Provisioning XML to the emulated device
			if ( PlatformManager.CopyFile(CURRENT_DIR + AS_PROVISIONING_XML_FILE, 
				                    TARGETDIR + AS_PROVISIONING_XML_FILE, 
				                    true) == false )
			{
				return;
			}

			// Copy "registry enable" XML files to the emulated device (for PPC only)
			if ( PlatformID == PLATFORM_PPC &&
				PlatformManager.CopyFile(CURRENT_DIR + PPC_ENABLE_XML_FILE, 
				TARGETDIR + PPC_ENABLE_XML_FILE, 
				true) == false)
			{
				return;
			}

			Display("Configuring device-side ActiveSync settings...");

            // Enable writing to the registry (for Pocket PC only)
			if ( PlatformID == PLATFORM_PPC)
			{
				// On Pocket PC the registry-enable document must be processed before the
				// ActiveSync document, because it opens Registry access that the second document's
				// writes rely on. Reversing these two launches would run the ActiveSync settings
				// first.
				if ( PlatformManager.LaunchProcess(TARGETDIR+LOADCONFIG, 
					                        TARGETDIR+PPC_ENABLE_XML_FILE) == false)
				{
					return;
				}
			}

            // Configure ActiveSync Settings
			if ( PlatformManager.LaunchProcess(TARGETDIR+LOADCONFIG, 
										TARGETDIR+AS_PROVISIONING_XML_FILE) == false)
			{
				return;
			}

            // Wait for it to finish
			Display("Completing device provisioning, please wait...");
			// Fixed pause rather than a completion signal: the launch call returns once
			// loadconfig.exe starts, and the device files must not be deleted while it may still
			// be reading them.
			Thread.Sleep(20000);

			// Clean-up on device
            // Delete The XML file (for PPC only)
			if ( PlatformID == PLATFORM_PPC )
			{
				if ( PlatformManager.DeleteFile(TARGETDIR + PPC_ENABLE_XML_FILE) == false)
				{
					return;
				}
				// Only the local enable XML is deleted here, after its device copy is removed. If
				// a later device delete fails, the local as.xml and loadconfig.exe remain.
				File.Delete(CURRENT_DIR + PPC_ENABLE_XML_FILE);
			}
			
			// Delete ASProvisioning on device
			if ( PlatformManager.DeleteFile(TARGETDIR + AS_PROVISIONING_XML_FILE) == false)
			{
				return;
			}

			// Delete loadconfig on device
			if ( PlatformManager.DeleteFile(TARGETDIR + LOADCONFIG) == false)
			{
				return;
			}

            // Clean up files on local machine
			File.Delete(CURRENT_DIR + AS_PROVISIONING_XML_FILE);
			File.Delete(CURRENT_DIR + LOADCONFIG);

			Display("Configuration complete.");
		} //ConfigureActiveSync
		#endregion

		#region Utilities
		//--------------------------------------------
		// Create provisioning files
		//--------------------------------------------
		private static bool CreatePPCRegEnableXMLFile()
		{
			StreamWriter sw = null;
			try
			{
				// The relative name resolves against the current directory, which matches
				// CURRENT_DIR as long as the working directory does not change before the copy
				// steps.
				sw = File.CreateText(PPC_ENABLE_XML_FILE);
			}
			catch (Exception e)
			{
				Err("Unable create file [" + PPC_ENABLE_XML_FILE + "].\n" + e.ToString());
				return false;
			}
			// Writes after CreateText are not inside the try, so an I/O error here throws out of
			// the tool rather than returning false.
			sw.WriteLine(@"<wap-provisioningdoc>");
			sw.WriteLine(@"   <characteristic type=""Metabase"">");
			sw.WriteLine(@"      <characteristic type=""Registry\*"">");
			// The "access-role" value is the most likely one to arbitrate adequate access rights
			// when writing to the registry  (0xff = 255 = all paranoia turned off access to all
			// roles exposed by the Windows CE operating system)
			sw.WriteLine(@"         <parm name=""access-role"" value=""255""/>");
			sw.WriteLine(@"      </characteristic>");
			sw.WriteLine(@"   </characteristic>");
			sw.WriteLine(@"</wap-provisioningdoc>");
			sw.Close();

			return true;
		} //CreatePPCRegEnableXMLFile

        /// <summary>
        /// Create the ActiveSync Provisioning file.
        /// </summary>
        /// <remarks>
        /// This text file is an XML file containing instructions to LoadConfig.exe on what registry
        /// settings need to be made.
        /// 
        /// It mimics the settings that you would get with any connected device that is actually
        /// wired to the Communications port of the desktop computer.
        /// 
        /// The matching local registry settings are made in AddTreatRemoteAsLocalKey.
        /// </remarks>
		private static bool CreateASProvisioningXMLFile()
		{
			StreamWriter sw = null;
			// open the output stream
			try
			{
				sw = File.CreateText(AS_PROVISIONING_XML_FILE);
			}
			catch (Exception e)
			{
				Err("Unable create file [" + AS_PROVISIONING_XML_FILE + "].\n" + e.ToString());
				return false;
			}
			// Write the output file
			sw.WriteLine(@"<wap-provisioningdoc>");
			sw.WriteLine(@"   <characteristic type=""Registry"">");
			sw.WriteLine(@"      <characteristic type=""HKLM\Software\Microsoft\Windows CE Services\Partners"">");
			// PCur selects partner slot 1, which must agree with the P1 key and PId value of 1
			// written below.
			sw.WriteLine(@"         <parm name=""PCur"" value=""1"" datatype=""integer"" />");
			sw.WriteLine(@"      </characteristic>");
			sw.WriteLine(@"      <characteristic type=""HKLM\Software\Microsoft\Windows CE Services\Partners\P1"">");
			sw.WriteLine(@"         <parm name=""PId"" value=""1"" datatype=""integer"" />");
			// The machine name is inserted without XML escaping, so a name containing characters
			// such as & or " would make the document malformed.
			sw.WriteLine(@"         <parm name=""PName"" value=""" + GetHostname() + @""" datatype=""string"" />");
			sw.WriteLine(@"      </characteristic>");
			sw.WriteLine(@"      <characteristic type=""HKCU\Software\Microsoft\AirSync\Settings"">");
			sw.WriteLine(@"         <parm name=""IncludeRemoteManualSync"" value=""1"" datatype=""integer"" />");
			sw.WriteLine(@"      </characteristic>");
			// Each value uses its own characteristic element for the same key; both still target
			// HKCU\...\AirSync\Settings.
			sw.WriteLine(@"      <characteristic type=""HKCU\Software\Microsoft\AirSync\Settings"">");
			sw.WriteLine(@"         <parm name=""DisconnectWhenDone"" value=""0"" datatype=""integer"" />");
			sw.WriteLine(@"      </characteristic>");
			sw.WriteLine(@"   </characteristic>");
			sw.WriteLine(@"</wap-provisioningdoc>");
			sw.Close();

			return true;
		} //CreateASProvisioningXMLFile

        /// <summary>
        /// This function returns the "host name of this PC". Result is used in provisioning file.
        /// </summary>
		private static string GetHostname()
		{
			return Environment.MachineName;
		} //GetHostname

        /// <summary>
        /// Make sure that ActiveSync will work with a type of connection that is not ActiveSync.
        /// </summary>
		private static bool AddTreatRemoteAsLocalKey()
		{
				// Create necessary keys in the Win32 registry
				RegistryKey rk = null;
				try
				{
					// OpenSubKey returns null when the key does not exist. That null then fails in
					// SetValue below and is reported through that step's error message. Write
					// access to HKLM also needs sufficient rights on the desktop.
					rk = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows CE Services", true);
				}
				catch (Exception e)
				{
					Err("Unable to open ActiveSync registry key.\n" + e.ToString());
					return false;
				}

				// The three values are written one by one. A failure part way through leaves the
				// values already written in place.
				try
				{
                    // This was first introduced in ActiveSync 3.7.1
					rk.SetValue("TreatRemoteAsLocal", 1);
				}
				catch (Exception e)
				{
					Err("Unable to set ActiveSync registry value.\n" + e.ToString());
					if (rk != null) rk.Close();
					return false;
				}

				try
				{
                    // Tell ActiveSync that the communications port is one that would be 
                    // recognised for a connection
					rk.SetValue("ConnectTypesAllowed", 0x0000000C);
				}
				catch (Exception e)
				{
					Err("Unable to set ActiveSync registry value ConnectTypesAllowed.\n" + e.ToString());
					rk.Close();
					return false;
				}

				try
				{
                    // Sets the host computer COM port assignment
                    // However, I believe it is irrelevant as the Device Emulator does not
                    // really make communications device hardware available
					rk.SetValue("SerialPort", "COM1");
				}
				catch (Exception e)
				{
					Err("Unable to set ActiveSync registry value SerialPort.\n" + e.ToString());
					rk.Close();
					return false;
				}

				rk.Close();
			return true;
		} //AddTreatRemoteAsLocalKey
		#endregion

        #region Display stuff
		//--------------------------------------------
		// Display Utils
		//--------------------------------------------
		private static string GetUsageText()
		{
			string usage = "";
			// The header is printed as a side effect while building the text, so callers that also
			// print a header show it twice.
			DisplayHeader();
			usage += "Usage:\n";
			usage += "  EmuASCfg /PPC [platform] [device] \t Configure Pocket PC 2003 Emulator\n";
			usage += "  EmuASCfg /SP  [platform] [device] \t Configure Smartphone 2003 Emulator\n";
			usage += "  EmuASCfg /L \t\t\t\t List available PlatMan platforms and devices\n";
			usage += "\n";
			usage += "  [platform]\t Optional.\t\t Specifies platform identifier (default: POCKET PC 2003 | SMARTPHONE 2003).\n";
			usage += "  [device]\t Optional.\t\t Specifies device identifier (default: POCKET PC 2003 EMULATOR | SMARTPHONE 2003 EMULATOR).\n";
			usage += "\n";
			usage += "  *You should make sure the emulator has booted successfully before running this tool.\n";
			usage += "\n\n";
			return usage;
		} //GetUsageText

		private static void DisplayHeader()
		{
			string hdr = "";
			hdr += "\n\nEmulator ActiveSync Configuration Utility v1.0\n";
			hdr += "==========================================================\n";
			Display(hdr);
		} //DisplayHeader

		public static void Display(string str)
		{
			Console.WriteLine(str);
		} //Display
    
		public static void Err(string err)
		{
			Console.Write("ERROR: " + err + "\n\n");
		} //Err

		public static void Dbg(string dbg)
		{
      Console.Write("DEBUG -- " + dbg + "\n");
		}
		#endregion 

	} //C
} //N
