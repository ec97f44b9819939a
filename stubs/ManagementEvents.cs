// Stand-in for WMI's registry change events (System.Management): the value that a
// RegistryValueChangeEvent query names is watched in Mono's registry by polling. Only the members
// that the project calls.
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        public event EventArrivedEventHandler EventArrived;

        /// <summary>
        /// Raises EventArrived each time the value's data changes while its key exists; a query that
        /// names no HKEY_LOCAL_MACHINE value, or a key that does not exist now, throws.
        /// </summary>
        public void Start()
        {
            var terms = Regex.Matches(query.QueryString, @"(\w+)\s*=\s*'([^']*)'").Cast<Match>()
                .ToDictionary(match => match.Groups[1].Value, match => match.Groups[2].Value, StringComparer.OrdinalIgnoreCase);
            string hive, keyPath, valueName;
            if (!terms.TryGetValue("Hive", out hive) || hive != "HKEY_LOCAL_MACHINE" ||
                !terms.TryGetValue("KeyPath", out keyPath) || !terms.TryGetValue("ValueName", out valueName))
            {
                throw new ManagementException("Invalid query");
            }
            keyPath = keyPath.Replace(@"\\", @"\");
            string last;
            if (!TryRead(keyPath, valueName, out last))
            {
                throw new ManagementException("Not found");
            }
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(500);
                    string now;
                    if (TryRead(keyPath, valueName, out now) && now != last)
                    {
                        last = now;
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private static bool TryRead(string keyPath, string valueName, out string data)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                object value = key?.GetValue(valueName);
                data = value is Array ? string.Join(",", ((Array)value).Cast<object>()) : value?.ToString();
                return key != null;
            }
        }
    }
}
