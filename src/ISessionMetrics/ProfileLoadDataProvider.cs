/*
 * Connects the collector to WMI: registering ProfileLoadData publishes its instances, and the
 * write and remove calls forward to its static methods. The empty installer class lets
 * install-time tools register the WMI schema.
 */
using System;
using System.ComponentModel;
using System.Management.Instrumentation;
using Citrix.Diagnostics;

namespace ISessionMetrics
{
    [RunInstaller(true)]
    public class ProfileLoadProviderInstaller : DefaultManagementInstaller
    {
    }

    public static class ProfileLoadDataProvider
    {
        public static void Registerprovider()
        {
            try
            {
                
                InstrumentationManager.RegisterType(typeof(ProfileLoadData));
            }
            catch (Exception e)
            {
                
                // A failed registration is only traced, so Main keeps running without the WMI
                // type.
                Cdf.Trace.TraceMsg("ISessionMetrics: Failed to register a WMI type, ex {0}", e);
            }
        }

        public static void Unregisterprovider()
        {
           
            InstrumentationManager.UnregisterType(typeof(ProfileLoadData));
        }
        public static void WriteProfileLoadDataToWMI(LogonSessionDetails details)
        {
            ProfileLoadData.WriteUserProfileLoadDataToWMI(details);
        }
        public static void RemoveSessionDetails(string sessionKey)
        {
            ProfileLoadData.RemoveSession(sessionKey);
        }
    }
}
