using System;
using System.IO;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using UISetup.Bootstrapper.Util;

namespace UISetup.Bootstrapper
{
    /// <summary>
    /// What the setup window checks before it is shown: the installed version and the free disk space.
    /// </summary>
    public class PreRequisites
    {
        #region Constructor

        /// <summary>
        /// Carries the installed product's settings into the engine and listens to detection for the
        /// installed version.
        /// </summary>
        public PreRequisites(BootstrapperApplication bootstrapper)
        {
            bootstrapper.Engine.SetVariables(Utils.GetInstalledPackageState());
            bootstrapper.DetectRelatedBundle += OnDetectRelatedBundle;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The version of the installed bundle that this one upgrades; null while none is detected.
        /// </summary>
        public Version PreviousVersion { get; private set; }

        public long MinimumFreeSpaceSize
        {
            get { return 524288000; }
        }

        #endregion

        #region Methods

        /// <summary>
        /// True when the system disk has at least MinimumFreeSpaceSize bytes free.
        /// </summary>
        public bool IsDiskSpaceEnough()
        {
            DriveInfo systemDrive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
            return systemDrive.AvailableFreeSpace >= MinimumFreeSpaceSize;
        }

        private void OnDetectRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            if (e.RelationType == RelationType.Upgrade)
            {
                PreviousVersion = e.Version;
            }
        }

        #endregion
    }
}
