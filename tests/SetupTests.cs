/*
 * Xunit tests that run the setup helpers against the BurnEngine stub: log copying through the real
 * file system, variable handling through the stub's in-memory store, and PreRequisites against a
 * file-backed registry and a stubbed Detect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using UISetup.Bootstrapper.Stubs;
using UISetup.Bootstrapper.Util;
using Xunit;

namespace UISetup.Bootstrapper.Tests
{
    public class SetupTests
    {
        [Fact]
        public void CopyLogsCopiesTheBundleLogAndItsPackageLogsIntoANewFolder()
        {
            string logDirectory = CreateTempDirectory();
            foreach (string name in new[] { "Setup.log", "Setup_000_Pkg.log", "Other.log" })
            {
                File.WriteAllText(Path.Combine(logDirectory, name), name);
            }
            // The target folders do not exist yet, so CopyLogs has to create them.
            string target = Path.Combine(CreateTempDirectory(), "DALLEREX", "Setup");

            Utils.CopyLogs(Path.Combine(logDirectory, "Setup.log"), target);

            // Other.log does not start with the bundle log's name and must be left out; the
            // ordinal sort gives a fixed order for the comparison.
            Assert.Equal(new[] { "Setup.log", "Setup_000_Pkg.log" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));

            // A later run with the same log name replaces the earlier copy.
            File.WriteAllText(Path.Combine(logDirectory, "Setup.log"), "second run");
            Utils.CopyLogs(Path.Combine(logDirectory, "Setup.log"), target);
            Assert.Equal("second run", File.ReadAllText(Path.Combine(target, "Setup.log")));
        }

        [Fact]
        public void SetVariablesSkipsNullValuesAndDumpVariablesLogsOnlyHeldVariables()
        {
            TestApplication application = new TestApplication();
            // Creating the stub assigns application.Engine, so it has to come before any use of
            // the Engine.
            BurnEngine burn = new BurnEngine(application);
            application.Engine.StringVariables["ApiPath"] = "https://preset.example/";

            // ApiPath is given as null, and the assertion expects the preset value to remain and
            // both variables to be logged in this order.
            application.Engine.SetVariables(new Dictionary<string, string> { { "InstallationPath", @"C:\VSC" }, { "ApiPath", null } });
            application.Engine.DumpVariables();

            Assert.Equal(new[] { @"Variable: InstallationPath = C:\VSC", "Variable: ApiPath = https://preset.example/" }, burn.LogLines);
        }

        [Fact]
        public void PreRequisitesCarriesInstalledSettingsAndLearnsThePreviousVersion()
        {
            // MONO_REGISTRY_PATH sends Mono's file-backed registry to a fresh folder, so the
            // LocalMachine key written below starts empty; this has an effect only under Mono.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", CreateTempDirectory());
            using (RegistryKey productKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\DALLEREX\DALLEREX Solution Connector"))
            {
                productKey.SetValue("InstallPath", @"C:\VSC");
                // The DWord value 1 is expected to come back as the string variable "1".
                productKey.SetValue("ShowUpgradeMessage", 1, RegistryValueKind.DWord);
            }
            TestApplication application = new TestApplication();
            // This version is what the stub reports during Detect as an upgrade related bundle.
            new BurnEngine(application, new Version(1, 2, 3, 4));
            application.Engine.StringVariables["ApiPath"] = "https://preset.example/";

            // PreRequisites must exist before Detect so that its handler is attached when the
            // related bundle is reported.
            PreRequisites preRequisites = new PreRequisites(application);
            application.Engine.Detect();

            Assert.Equal(@"C:\VSC", application.Engine.StringVariables["InstallationPath"]);
            Assert.Equal("1", application.Engine.StringVariables["ShowUpgradeMessage"]);
            Assert.Equal("https://preset.example/", application.Engine.StringVariables["ApiPath"]);
            Assert.Equal(new Version(1, 2, 3, 4), preRequisites.PreviousVersion);
        }

        private static string CreateTempDirectory()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(path);
            return path;
        }

        private class TestApplication : BootstrapperApplication
        {
            /// <summary>
            /// Run does nothing, because the tests drive the engine themselves.
            /// </summary>
            protected override void Run()
            {
            }
        }
    }
}
