using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using ObleTra;

// Burn loads the assembly named in BootstrapperCore.config and creates this class.
[assembly: BootstrapperApplication(typeof(EKBootstrapperApplication))]
