// Stand-in for the vendor's tracing library that Cdf.cs imports: each message is one line on
// standard error. Only the members that the project calls.
using System;
using System.Configuration.Install;

namespace Citrix.Diagnostics
{
    [AttributeUsage(AttributeTargets.Class)]
    public class TracingModuleAttribute : Attribute
    {
        public TracingModuleAttribute(string name, string guid)
        {
            Name = name;
            Guid = guid;
        }

        public string Name { get; }

        public string Guid { get; }
    }

    /// <summary>
    /// A trace module is installed with the program, so it is an installer.
    /// </summary>
    public class TraceModule : Installer
    {
    }

    public class Trace
    {
        public Trace(Type module)
        {
        }

        public void TraceMsg(string format, params object[] args)
        {
            Write(format, args);
        }

        public void TraceMsg9(string format, params object[] args)
        {
            Write(format, args);
        }

        public void TraceErr(string format, params object[] args)
        {
            Write(format, args);
        }

        public void TraceEntryExit(string format, params object[] args)
        {
            Write(format, args);
        }

        /// <summary>
        /// Formats only when arguments are given: ready-made text may hold braces, as paths do.
        /// </summary>
        private static void Write(string format, object[] args)
        {
            Console.Error.WriteLine(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }
}
