using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Management.Instrumentation;
using Citrix.Diagnostics;
using System.Management;

/// <summary>
///    Installs the management instrumentation for the profile load provider.
/// </summary>
[RunInstaller(true)]
public class ProfileLoadProviderInstaller : DefaultManagementInstaller {

    #region Constructor

    /// <summary>
    /// Creates the installer with the default management instrumentation settings.
    /// </summary>
    public ProfileLoadProviderInstaller() : base() {
    }
    #endregion
}
