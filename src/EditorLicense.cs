/*
 * Supplies the license requested when an Editor is validated through the component model. Outside
 * design time every request gets a license at once. At design time GetLicense reads the first line
 * of the key file found by GetKeyFile and grants a license only when that number, after the
 * arithmetic check, equals the serial number of the drive C root volume from GetIdentification. No
 * key file, text that does not parse, or a mismatch gives null.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;

namespace Minomex.Editor
{
	internal class EditorLicenseProvider : LicenseProvider
	{
		// declare dll functions

		[ DllImport("kernel32.dll") ]
		private static extern bool GetVolumeInformation( string lpRootPathName, StringBuilder pVolumeNameBuffer, int nVolumeNameSize, out uint lpVolumeSerialNumber, out uint lpMaximumComponentLength, out uint lpFileSystemFlags, StringBuilder lpFileSystemNameBuffer, int nFileSystemNameSize );

		public EditorLicenseProvider()
		{
		}
		
		//Over riding the GetLicense method
		public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
		{
			if (context.UsageMode == LicenseUsageMode.Designtime)
			{
				string uid = GetIdentification(); // unique id
				
				string keyFile = GetKeyFile();
				
				if (keyFile != null)
				{
					StreamReader sr = new StreamReader (keyFile);
					string key = sr.ReadLine().Trim();
					sr.Close ();

					// Convert.ToInt64 throws on text that is not a whole number or does not fit in
					// a long, and the catch turns that into null, which means no license.
					try
					{
						long testUid = Convert.ToInt64(uid);
						long k = (Convert.ToInt64(key) - 11) / 7;
						if (k == testUid)
						{
							return new EditorLicense();
						}
						else
							return null;
					}
					catch (Exception)
					{
						return null;
					}
				}
				else
				{
					return null;
				}
			}
			else
			{
				return new EditorLicense();
			}
		}

		private string GetKeyFile()
		{
			string folder = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
			string file = folder + @"\Minomex\Editor\Minomex.Editor.key";

			string programFiles = @"C:\Program Files\Minomex\Editor\Minomex.Editor.key";
			
			// The copy under the system's Program Files folder is tried before the fixed drive C
			// path, and the first one that exists is returned.
			if (File.Exists(file))
				return file;
			else if (File.Exists(programFiles)) 
				return programFiles;

			// no key file
			return null;
		}
		
		internal string GetIdentification()
		{
			// volume serial number = identifier
			StringBuilder volumeNameBuffer = new StringBuilder (256);
			StringBuilder fileSystemNameBuffer = new StringBuilder (256);
			uint serialNumber, maxComponentLength, fileSystemFlags;      
     
			// Only the serial number is used; the volume and file system name buffers are filled
			// but never read.
			GetVolumeInformation (@"c:\", volumeNameBuffer, volumeNameBuffer.Capacity, out serialNumber, out maxComponentLength, out fileSystemFlags, fileSystemNameBuffer, fileSystemNameBuffer.Capacity);
			
			return serialNumber.ToString();
		}
	}

	
	internal class EditorLicense : License
	{
		// hardcoded, no modifications possible
		public override string LicenseKey
		{
			get{ return "Minomex"; }
		}

		public EditorLicense()
		{
		}

		// Clean up resources
		public override void Dispose()
		{
		}
	}
}
