/*
 * Helpers over the bootstrapper engine's string variables: one copies a name-to-value map into
 * them, the other writes a fixed set of variables to the engine log. Entries with null values in
 * the map are left out, so the engine's existing values stay in place.
 */
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UISetup.Bootstrapper.Util
{
    public static class EngineExtensions
    {
        public static void SetVariables(this Engine engine, IDictionary<string, string> vars)
        {
            foreach (var variable in vars)
            {
                // A null stands for a value that was not found, and skipping it keeps whatever the
                // engine already holds under that key.
                if (variable.Value != null)
                {
                    engine.StringVariables[variable.Key] = variable.Value;
                }
            }
        }

        public static void DumpVariables(this Engine engine)
        {
            // Log the variables after we tweaked them.
            string[] variables = { "InstallationPath", "ApiPath", "ShowUpgradeMessage", "DisableDownload", "LogDebugInfo", 
                                "WixBundleVersion", "WixBundleAction", "WixBundleElevated", "WixBundleProviderKey", "WixBundleUILevel" };

            foreach (var variable in variables)
            {
                // Names the engine does not define are skipped, so only variables that exist are
                // logged.
                if (engine.StringVariables.Contains(variable))
                {
                    //this is to be ensure that the value is string and is readable by ToString()
                    string value = string.Format("Variable: {0} = {1}", variable, engine.StringVariables[variable]);
                    engine.Log(LogLevel.Standard, value);
                }
            }
        }
    }
}
