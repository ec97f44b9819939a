// Stand-in for the reading side of the Windows event log service (System.Diagnostics.Eventing.Reader).
// A log's events are Windows event XML documents, one per *.xml file, in <root>/<log name>/, where
// <root> is the folder of Mono's local event log (MONO_EVENTLOG_TYPE=local:<root>). Only the members
// that the project calls.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader
{
    public enum PathType
    {
        LogName = 1,
        FilePath = 2
    }

    public class EventLogQuery
    {
        public EventLogQuery(string path, PathType pathType, string query)
        {
            Path = path;
            Query = query;
        }

        internal string Path { get; }

        internal string Query { get; }
    }

    /// <summary>
    /// What Windows throws when a log that a query names does not exist.
    /// </summary>
    public class EventLogNotFoundException : Exception
    {
        public EventLogNotFoundException(string message) : base(message)
        {
        }
    }

    public class EventLogPropertySelector : IDisposable
    {
        public EventLogPropertySelector(IEnumerable<string> propertyQueries)
        {
            Paths = propertyQueries.ToList();
        }

        internal IList<string> Paths { get; }

        public void Dispose()
        {
        }
    }

    public abstract class EventRecord : IDisposable
    {
        public abstract int Id { get; }

        public abstract DateTime? TimeCreated { get; }

        public void Dispose()
        {
        }
    }

    public class EventLogRecord : EventRecord
    {
        private readonly XPathNavigator root;

        internal EventLogRecord(XPathNavigator root)
        {
            this.root = root;
        }

        public override int Id => root.SelectSingleNode("Event/System/EventID").ValueAsInt;

        /// <summary>
        /// The event's UTC SystemTime, handed back as local time.
        /// </summary>
        public override DateTime? TimeCreated
        {
            get
            {
                XPathNavigator time = root.SelectSingleNode("Event/System/TimeCreated/@SystemTime");
                return time == null ? (DateTime?)null : DateTime.Parse(time.Value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);
            }
        }

        /// <summary>
        /// One value a path, as Windows renders it: the bytes of a Binary element, the text of a path
        /// that matches one node, an array of texts for a path that matches several, or null when
        /// nothing matches.
        /// </summary>
        public IList<object> GetPropertyValues(EventLogPropertySelector propertySelector)
        {
            return propertySelector.Paths.Select(PropertyValue).ToList();
        }

        private object PropertyValue(string path)
        {
            string[] texts = root.Select(path).Cast<XPathNavigator>().Select(node => node.Value).ToArray();
            if (texts.Length == 0)
            {
                return null;
            }
            if (path.EndsWith("Binary"))
            {
                string hex = texts[0].Trim();
                return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
            }
            return texts.Length == 1 ? texts[0] : (object)texts;
        }
    }

    public class EventRecordWrittenEventArgs : EventArgs
    {
        internal EventRecordWrittenEventArgs(EventRecord record)
        {
            EventRecord = record;
        }

        public EventRecord EventRecord { get; }
    }

    /// <summary>
    /// Reports, in file-name order and each once, the event files that arrive in the log's folder after
    /// it is enabled and that the query matches.
    /// </summary>
    public class EventLogWatcher
    {
        private readonly EventLogQuery eventQuery;
        private readonly HashSet<string> seen = new HashSet<string>();
        private volatile bool enabled;

        public EventLogWatcher(EventLogQuery eventQuery)
        {
            this.eventQuery = eventQuery;
        }

        public event EventHandler<EventRecordWrittenEventArgs> EventRecordWritten;

        public bool Enabled
        {
            get
            {
                return enabled;
            }
            set
            {
                if (value && !enabled)
                {
                    string type = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") ?? string.Empty;
                    string folder = type.StartsWith("local:") ? Path.Combine(type.Substring("local:".Length), eventQuery.Path) : null;
                    if (folder == null || !Directory.Exists(folder))
                    {
                        throw new EventLogNotFoundException("The " + eventQuery.Path + " log cannot be read: no folder " + (folder ?? "set by MONO_EVENTLOG_TYPE=local:<root>"));
                    }
                    seen.UnionWith(Directory.GetFiles(folder, "*.xml"));
                    XPathExpression query = XPathExpression.Compile("boolean(" + eventQuery.Query + ")");
                    enabled = true;
                    new Thread(() => Watch(folder, query)) { IsBackground = true }.Start();
                }
                enabled = value;
            }
        }

        private void Watch(string folder, XPathExpression query)
        {
            while (enabled)
            {
                foreach (string file in Directory.GetFiles(folder, "*.xml").OrderBy(name => name, StringComparer.Ordinal))
                {
                    if (!seen.Add(file))
                    {
                        continue;
                    }
                    XDocument document;
                    try
                    {
                        document = XDocument.Load(file);
                    }
                    catch (Exception e) when (e is XmlException || e is IOException)
                    {
                        // Still being written: read it again on the next round.
                        seen.Remove(file);
                        continue;
                    }
                    // The queries name no namespace, so the event namespace is dropped.
                    foreach (XElement element in document.Descendants())
                    {
                        element.Attributes().Where(attribute => attribute.IsNamespaceDeclaration).Remove();
                        element.Name = element.Name.LocalName;
                    }
                    XPathNavigator root = document.CreateNavigator();
                    if ((bool)root.Evaluate(query))
                    {
                        EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(new EventLogRecord(root)));
                    }
                }
                Thread.Sleep(200);
            }
        }
    }
}
