/*
 * Declares the tracing module and holds one shared static Trace that every class in the collector
 * writes its diagnostic messages through, as Cdf.Trace.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;

// Logging library
using Citrix.Diagnostics;
using Trace = Citrix.Diagnostics.Trace;
using System.ComponentModel;

namespace ISessionMetrics
{
    [TracingModule("UPM_WMI", "29E1B66B-7BD1-44D7-9AD6-065902662048")]
    [RunInstaller(true)]
    public class Cdf : TraceModule
    {
        private static Trace c_trace = new Trace(typeof(Cdf));

        public static Trace Trace
        {
            get
            {
                return c_trace;
            }
        }
    }
}
