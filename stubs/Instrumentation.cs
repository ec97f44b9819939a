// Plain stand-in for WMI's provider extension (System.Management.Instrumentation): registering a type
// publishes it in a set that the stand-in keeps; nothing is served to WMI. Only the members that the
// project calls.
using System.Collections.Generic;
using System.Configuration.Install;

namespace System.Management.Instrumentation
{
    public static class InstrumentationManager
    {
        private static readonly HashSet<Type> publishedTypes = new HashSet<Type>();

        public static void RegisterType(Type managementType)
        {
            lock (publishedTypes)
            {
                publishedTypes.Add(managementType);
            }
        }

        public static void UnregisterType(Type managementType)
        {
            lock (publishedTypes)
            {
                publishedTypes.Remove(managementType);
            }
        }
    }

    /// <summary>
    /// Empty here, so installing registers nothing with WMI, whereas the library's installer
    /// installs the schema of the assembly's management types.
    /// </summary>
    public class DefaultManagementInstaller : Installer
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ManagementEntityAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ManagementKeyAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class ManagementProbeAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ManagementEnumeratorAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ManagementBindAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Parameter)]
    public class ManagementNameAttribute : Attribute
    {
        public ManagementNameAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
