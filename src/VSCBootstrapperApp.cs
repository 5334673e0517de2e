/*
 * Hosts setup on top of the bootstrapper engine and follows one of three paths: a silent
 * uninstall, an unattended install driven by an XML answer file, or an interactive window. The
 * silent paths call Detect, Plan and Apply in turn and block on an event until OnApplyComplete
 * stores the status. The interactive path takes a named mutex, waits on a second event for
 * detection, checks version and disk space, then runs a WPF dispatcher loop until the window
 * closes or OnError shuts it down. The event handlers write exitCode, and Run hands it to
 * Engine.Quit at the end.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Linq;
using System.Linq;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using UISetup.Bootstrapper.Util;

namespace UISetup.Bootstrapper
{
    public class VSCBootstrapperApp : BootstrapperApplication
    {
        #region Members

        /// <summary>
        /// OnDetectComplete signals this so Run can block until detection finishes before it runs
        /// the version and disk checks.
        /// </summary>
        private AutoResetEvent detectCompleteEvent = new AutoResetEvent(false);

        private AutoResetEvent applyCompleteEvent = new AutoResetEvent(false);

        /// <summary>
        /// Engine callbacks write this, and Run reads it once for Engine.Quit.
        /// </summary>
        private int exitCode;

        private Window mainView;

        #endregion

        #region Properties

        /// <summary>
        /// Set only on the interactive path, on the thread that runs Run; it stays null on the
        /// silent paths.
        /// </summary>
        public static Dispatcher BootstrapperDispatcher { get; private set; }

        public static PreRequisites PreRequisites { get; private set; }

        #endregion

        #region BootstrapperApplication Methods

        protected override void Run()
        {
            string errorMessage = null;
            // Subscribed before the branches, so every Apply, silent or interactive, reports its
            // status here.
            ApplyComplete += OnApplyComplete;

            // Checked first, so an uninstall without the full UI ignores any answer file that is
            // present.
            if ((Command.Display != Display.Full) && (Command.Action == LaunchAction.Uninstall))
            {
                //no UI case
                Engine.Detect();
                Engine.Plan(LaunchAction.Uninstall);

                Engine.Apply(IntPtr.Zero);
                applyCompleteEvent.WaitOne();
            }
            else if (File.Exists(unattendFile) && GetUnattendedInstallParams())
            {
                //unattended install case
                Engine.Detect();
                Engine.Plan(LaunchAction.Install);
                Engine.Apply(IntPtr.Zero);
                applyCompleteEvent.WaitOne();
            }
            else
            {
                // A zero timeout makes a second interactive instance fail at once instead of
                // waiting for the first one.
                if (mutex.WaitOne(TimeSpan.Zero, true))
                {
                    BootstrapperDispatcher = Dispatcher.CurrentDispatcher;

                    PreRequisites = new PreRequisites(this);
                    
                    MainViewModel mainViewModel = new MainViewModel(this);

                    mainView = new MainView() { DataContext = mainViewModel };

                    mainViewModel.CancelMessageBox = new CloseableMessageBox(mainView);

                    // Closing the window ends Dispatcher.Run below, and Run then goes on to Quit.
                    mainView.Closed += (sender, e) => BootstrapperDispatcher.InvokeShutdown();

                    // Both handlers are attached before Detect, so neither the detection result
                    // nor an early error is missed.
                    DetectComplete += OnDetectComplete;
                    Error += OnError;

                    Engine.Detect();

                    // Blocks this thread; the dispatcher loop has not started, so the window is
                    // not shown during detection.
                    detectCompleteEvent.WaitOne();

                    if (PreRequisites.PreviousVersion > Engine.VersionVariables["WixBundleVersion"])
                    {
                        errorMessage = "A newer version of DALLEREX Solution Connector is already installed.";
                    }
                    else if ((Command.Action == LaunchAction.Install) && !PreRequisites.IsDiskSpaceEnough())
                    {
                        // MinimumFreeSpaceSize is divided by 1048576 to turn bytes into whole
                        // megabytes, truncated; for example, 524288000 gives 500.
                        errorMessage = string.Format("There is not enough space available on the disk {0}\nto install DALLEREX Solution Connector. It's required at least {1} MB", Path.GetPathRoot(Environment.SystemDirectory), PreRequisites.MinimumFreeSpaceSize / 1048576); //Mb
                    }
                    else
                    {
                        mainView.Show();
                        Dispatcher.Run();
                    }
                }
                else
                {
                    errorMessage = "Another instance of the DALLEREX Solution Connector Installer is running.";
                }
            }

            if (errorMessage != null)
            {
                MessageBox.Show(errorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                exitCode = ErrorInstallFailure;
            }

            // Every path reaches this point, including the silent ones and the error ones. The quit
            // code is 0 unless a refusal, an engine error or the apply's status says otherwise.
            Engine.Quit(exitCode);
        }

        private void OnDetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // Unsubscribes itself, so only the first detection releases the waiting Run.
            DetectComplete -= OnDetectComplete;
            detectCompleteEvent.Set();
        }

        /// <summary>
        /// Keeps the apply's status as the quit code and lets a silent Run go on to Quit.
        /// </summary>
        private void OnApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            exitCode = e.Status;
            applyCompleteEvent.Set();
        }

        private void OnError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // Recorded before the message box, so the quit code reflects the error after shutdown.
            exitCode = e.ErrorCode;
            // The error arrives on the engine's thread; the window belongs to the dispatcher's thread.
            BootstrapperDispatcher.Invoke(() =>
            {
                MessageBox.Show(mainView, "" + e.ErrorCode + " - " + e.ErrorMessage, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            });
            // Ends the dispatcher loop, so Run falls through to Quit with this error code.
            BootstrapperDispatcher.InvokeShutdown();
        }

        private bool GetUnattendedInstallParams()
        {
            // The answer file is looked up by a relative name, so it is resolved against the
            // current working directory.
            XDocument unattendDocument = XDocument.Load(unattendFile);

            var licenses = unattendDocument.Descendants(LicenseNodeName).Select(
                r => new
                {
                    AgreeToLicense = (string)r.Element(LicenseElementName)
                });
            // An answer file with no LicenseAgreement element is not treated as unattended.
            if (licenses.Count() == 0)
                return false;

            // Every LicenseAgreement must say yes, in any letter case; a missing AgreeToLicense
            // reads as null, which never matches, so the file is rejected.
            if (licenses.Count(r => string.Compare(r.AgreeToLicense, YesValue, StringComparison.OrdinalIgnoreCase) != 0) > 0)
                return false;

            var accounts = unattendDocument.Descendants(AccountNodeName).Select(
                r => new
                {
                    AccountName = (string)r.Element(AccountElementName)
                }
            );
            // Each AccountInfo overwrites ApiPath, so the last one wins; a missing AccountName
            // rejects the file, even when earlier accounts have already set ApiPath.
            foreach (var account in accounts)
            {
                string accountName = account.AccountName;
                if (accountName == null)
                    return false;
                if (accountName.Contains(HttpProtocol))
                {
                    accountName = accountName.Replace(HttpProtocol, HttpsProtocol);
                }

                Engine.StringVariables["ApiPath"] = accountName.Contains(HttpsProtocol)
                    ? accountName
                    : string.Format(FullAccountAddress, accountName);
            }

            var updates = unattendDocument.Descendants(UpdatesNodeName).Select(
                r => new
                {
                    CheckForUpdates = (string)r.Element(UpdatesElementName)
                }
            );
            foreach (var update in updates)
            {
                // A yes in any letter case stores 1 and turns upgrade messages on; any other value
                // or a missing element stores 0, and with several AutoUpdates elements the last
                // one's value stays.
                Engine.NumericVariables["ShowUpgradeMessage"] = (string.Compare(update.CheckForUpdates, YesValue, StringComparison.OrdinalIgnoreCase) == 0)
                    ? 1
                    : 0;
            }
            return true;
        }

        protected override void OnShutdown(ShutdownEventArgs e)
        {
            // The variables are logged first, so those lines land in the log files copied next.
            Engine.DumpVariables();
            Utils.CopyLogs(Engine.StringVariables["WixBundleLog"], LogOutputDirectory);
        }

        #endregion

        #region Static Members

        /// <summary>
        /// The name makes the mutex visible to other processes, and this is how a second
        /// interactive installer is refused.
        /// </summary>
        private static Mutex mutex = new Mutex(false, "{F2B06A38-153F-4A62-8AA2-85E06498B4A7}");
        private static readonly string unattendFile = "VSC_unattend.xml";
        private static readonly string FullAccountAddress = "https://{0}.vievusolution.example/";
        private static readonly string HttpsProtocol = "https:";
        private static readonly string LicenseNodeName = "LicenseAgreement";
        private static readonly string LicenseElementName = "AgreeToLicense";
        private static readonly string YesValue = "yes";
        private static readonly string AccountNodeName = "AccountInfo";
        private static readonly string AccountElementName = "AccountName";
        private static readonly string UpdatesNodeName = "AutoUpdates";
        private static readonly string UpdatesElementName = "CheckForUpdates";
        // HRESULT_FROM_WIN32(ERROR_INSTALL_FAILURE), the quit code of a refused setup.
        private const int ErrorInstallFailure = unchecked((int)0x80070643);
        /// <summary>
        /// Logs are gathered under the common application data folder, and CopyLogs creates the
        /// subfolder if it is missing.
        /// </summary>
        private static readonly string LogOutputDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"DALLEREX\Setup");

        const string HttpProtocol = "http:";
        #endregion
    }
}
