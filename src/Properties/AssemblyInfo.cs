using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using UISetup.Bootstrapper;

// Burn's managed host creates this class and calls its Run method.
[assembly: BootstrapperApplication(typeof(VSCBootstrapperApp))]
