/*
 * Setup helpers: one copies a log file and its sibling logs into another folder, and the other
 * reads a product's registry values into a map keyed by engine variable names. A missing registry
 * key or value comes back as a null entry instead of an error.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace UISetup.Bootstrapper.Util
{
	public class Utils
	{
		public static void CopyLogs(string logPath, string toDirectory)
		{
			string uiSetupDirectory = Path.GetDirectoryName(logPath);
			string uiSetupFileName = Path.GetFileNameWithoutExtension(logPath);
			string uiSetupExt = Path.GetExtension(logPath);

            // For a log at C:\Temp\Setup.log the pattern is Setup*.log, which also picks up logs
            // whose names extend the base name, such as Setup_001.log.
            string[] uiSetupLogs = Directory.GetFiles(uiSetupDirectory, uiSetupFileName + "*" + uiSetupExt);
           
            if (!Directory.Exists(toDirectory))
            {
                Directory.CreateDirectory(toDirectory);
            }

		    foreach (string log in uiSetupLogs)
		    {
		        // Existing copies are overwritten, so a repeated run replaces older logs.
		        File.Copy(log, Path.Combine(toDirectory, Path.GetFileName(log)), true);
		    }
		}

        public static IDictionary<string, string> GetInstalledPackageState()
        {
            string productKeyPath = @"SOFTWARE\DALLEREX\DALLEREX Solution Connector";

            var dictionary = new Dictionary<string, string>();
            // The registry name InstallPath becomes the variable InstallationPath, and the other
            // four keep their names.
            dictionary["InstallationPath"] = GetRegistryValue(productKeyPath, "InstallPath");
            dictionary["ApiPath"] = GetRegistryValue(productKeyPath, "ApiPath");
            dictionary["ShowUpgradeMessage"] = GetRegistryValue(productKeyPath, "ShowUpgradeMessage");
            dictionary["DisableDownload"] = GetRegistryValue(productKeyPath, "DisableDownload");
            dictionary["LogDebugInfo"] = GetRegistryValue(productKeyPath, "LogDebugInfo");

            return dictionary;
        }

        private static string GetRegistryValue(string key, string propertyName)
        {
            string result = null;
            // The key is opened read-only; a missing key or value leaves the result null.
            using (RegistryKey productKey = Registry.LocalMachine.OpenSubKey(key, false))
            {
                if (productKey != null)
                {
                    object value = productKey.GetValue(propertyName);
                    if (value != null)
                    {
                        result = value.ToString();
                    }
                }
            }
            return result;
        }
	}
}
