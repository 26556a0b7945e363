// Stand-in for the IIS metabase as reached through System.DirectoryServices (IIS://localhost/...
// paths; not available under Mono). Only the members the agent calls are here. Entries and their
// property values are read from the XML file named by the environment variable IIS_METABASE:
// <metabase><entry path="IIS://localhost/w3svc/1"><ServerBindings>:8530:</ServerBindings></entry></metabase>
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace System.DirectoryServices
{
    public class DirectoryEntry : IDisposable
    {
        private readonly string path;

        public DirectoryEntry(string path)
        {
            this.path = path;
        }

        public PropertyCollection Properties
        {
            get
            {
                // Each read of Properties reloads the IIS_METABASE file here, so edits show at
                // once. System.DirectoryServices instead fills an entry's property cache once and
                // needs RefreshCache to see changes.
                string file = Environment.GetEnvironmentVariable("IIS_METABASE");
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(file);
                    foreach (XmlNode node in document.DocumentElement.ChildNodes)
                    {
                        XmlElement entry = node as XmlElement;
                        if (entry != null && entry.GetAttribute("path").Equals(path, StringComparison.OrdinalIgnoreCase))
                        {
                            return new PropertyCollection(entry);
                        }
                    }
                }
                throw new COMException("The system cannot find the path specified: " + path);
            }
        }

        public void Dispose()
        {
        }
    }

    public class PropertyCollection
    {
        private readonly XmlElement entry;

        internal PropertyCollection(XmlElement entry)
        {
            this.entry = entry;
        }

        public PropertyValueCollection this[string propertyName]
        {
            get
            {
                List<object> values = new List<object>();
                foreach (XmlNode node in entry.ChildNodes)
                {
                    if (node is XmlElement && node.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        values.Add(node.InnerText);
                    }
                }
                return new PropertyValueCollection(values);
            }
        }
    }

    public class PropertyValueCollection
    {
        private readonly List<object> values;

        internal PropertyValueCollection(List<object> values)
        {
            this.values = values;
        }

        public int Count
        {
            get { return values.Count; }
        }

        public object this[int index]
        {
            get { return values[index]; }
        }
    }
}
