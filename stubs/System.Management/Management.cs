// Stand-in for the Windows WMI service as reached through System.Management (not available
// under Mono). Only the members the agent calls are here. WQL SELECTs are answered from a
// repository file of instances named by the environment variable WMI_REPOSITORY (XML: one
// element per instance, named after its class, one child element per property; a "type"
// attribute gives the CimType, array="true" makes <v> children an array). The StdRegProv
// registry provider hands on to Mono's registry (Microsoft.Win32.Registry).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace System.Management
{
    public enum CimType
    {
        String = 8,
        Boolean = 11,
        UInt16 = 18,
        UInt32 = 19,
        UInt64 = 21
    }

    public class ManagementException : Exception
    {
        internal ManagementException(string message) : base(message)
        {
        }
    }

    public class ConnectionOptions
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class ManagementPath
    {
        private readonly string path;

        public ManagementPath(string path)
        {
            this.path = path;
        }

        public override string ToString()
        {
            return path;
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// options are dropped here, so Username and Password reach nothing. In System.Management
        /// they are the credentials Connect uses to open the scope.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Path = new ManagementPath(path);
        }

        public ManagementPath Path { get; private set; }
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Connect only loads the WMI_REPOSITORY file, whatever host the path names, and throws
        /// ManagementException when the file is absent. It never throws
        /// UnauthorizedAccessException, which System.Management throws when access to the namespace
        /// is denied.
        /// </summary>
        public void Connect()
        {
            Repository.Load();
            IsConnected = true;
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public virtual string QueryString { get; set; }
    }

    public class SelectQuery : ObjectQuery
    {
        /// <summary>
        /// A null selectedProperties makes string.Join throw here, whereas System.Management's
        /// SelectQuery selects * in that case.
        /// </summary>
        public SelectQuery(string className, string condition, string[] selectedProperties)
            : base("select " + string.Join(",", selectedProperties)
                + " from " + className + (string.IsNullOrEmpty(condition) ? "" : " where " + condition))
        {
        }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value, CimType type, bool isArray)
        {
            Name = name;
            Value = value;
            Type = type;
            IsArray = isArray;
        }

        public string Name { get; private set; }
        public object Value { get; private set; }
        public CimType Type { get; private set; }
        public bool IsArray { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        private readonly List<PropertyData> properties = new List<PropertyData>();

        internal void Add(PropertyData property)
        {
            properties.Add(property);
        }

        public int Count
        {
            get { return properties.Count; }
        }

        public PropertyData this[string name]
        {
            // An unknown name gives null here, whereas System.Management throws
            // ManagementException (not found).
            get { return properties.Find(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator GetEnumerator()
        {
            return properties.GetEnumerator();
        }
    }

    public class ManagementObject : IDisposable
    {
        internal ManagementObject(ManagementPath path, PropertyDataCollection properties)
        {
            Path = path;
            Properties = properties;
        }

        public ManagementPath Path { get; private set; }
        public PropertyDataCollection Properties { get; private set; }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : base(new ManagementPath(path), new PropertyDataCollection())
        {
        }

        public ManagementScope Scope { get; set; }

        /// <summary>
        /// Out parameters are written back into args, as WMI does for this overload.
        /// </summary>
        public object InvokeMethod(string methodName, object[] args)
        {
            // Only StdRegProv is served here, read from Mono's registry, and any other class
            // throws ManagementException. WMI instead runs the method on whatever class the path
            // names.
            if (!Path.ToString().EndsWith("StdRegProv", StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("Invalid class " + Path);
            }
            if (Scope != null && !Scope.IsConnected)
            {
                Scope.Connect();
            }
            RegistryKey key = OpenKey(Convert.ToUInt32(args[0]), (string)args[1]);
            if (key == null)
            {
                return 2u;
            }
            using (key)
            {
                if (methodName == "EnumKey")
                {
                    args[2] = key.GetSubKeyNames();
                    return 0u;
                }
                object value = key.GetValue((string)args[2]);
                if (value == null)
                {
                    return 1u;
                }
                switch (methodName)
                {
                    case "GetStringValue":
                        args[3] = Convert.ToString(value);
                        break;
                    case "GetDWORDValue":
                        args[3] = Convert.ToUInt32(value);
                        break;
                    case "GetBinaryValue":
                        args[3] = (byte[])value;
                        break;
                    default:
                        throw new ManagementException("Method not found: " + methodName);
                }
                return 0u;
            }
        }

        private static RegistryKey OpenKey(uint hive, string subKey)
        {
            RegistryKey root;
            switch (hive)
            {
                case 0x80000001:
                    root = Registry.CurrentUser;
                    break;
                case 0x80000002:
                    root = Registry.LocalMachine;
                    break;
                default:
                    throw new ManagementException("Invalid parameter hDefKey " + hive);
            }
            return root.OpenSubKey(subKey.TrimEnd('\\'));
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count
        {
            get { return objects.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher
    {
        private static readonly Regex SelectPattern = new Regex(@"^\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex ConditionPattern = new Regex(@"^\s*(\w+)\s*(=|!=|<>)\s*(?:'([^']*)'|""([^""]*)""|(NULL)|(\S+))\s*$", RegexOptions.IgnoreCase);
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            if (!scope.IsConnected)
            {
                scope.Connect();
            }
            // Only "select list from one class", with optional where conditions joined by and, is
            // understood here. Other WQL forms, which System.Management passes to WMI, throw
            // ManagementException.
            Match select = SelectPattern.Match(query.QueryString);
            if (!select.Success)
            {
                throw new ManagementException("Invalid query " + query.QueryString);
            }
            string className = select.Groups[2].Value;
            List<string> selected = new List<string>();
            foreach (string name in select.Groups[1].Value.Split(','))
            {
                selected.Add(name.Trim());
            }
            string[] conditions = select.Groups[3].Success ? Regex.Split(select.Groups[3].Value, @"\s+and\s+", RegexOptions.IgnoreCase) : new string[0];
            List<ManagementObject> found = new List<ManagementObject>();
            int index = 0;
            foreach (XmlElement instance in Repository.Load().DocumentElement.ChildNodes.Elements())
            {
                if (!instance.Name.Equals(className, StringComparison.OrdinalIgnoreCase) || !Matches(instance, conditions))
                {
                    continue;
                }
                PropertyDataCollection properties = new PropertyDataCollection();
                // Here * and any name the instance lacks each come back as one null String
                // property. WMI instead returns every property for * and rejects an unknown name.
                foreach (string name in selected)
                {
                    properties.Add(Repository.ToProperty(name, Repository.Find(instance, name)));
                }
                found.Add(new ManagementObject(new ManagementPath(scope.Path + ":" + className + "[" + index++ + "]"), properties));
            }
            return new ManagementObjectCollection(found);
        }

        private static bool Matches(XmlElement instance, string[] conditions)
        {
            foreach (string condition in conditions)
            {
                Match m = ConditionPattern.Match(condition);
                if (!m.Success)
                {
                    throw new ManagementException("Invalid query condition " + condition);
                }
                XmlElement element = Repository.Find(instance, m.Groups[1].Value);
                string actual = element == null || element.GetAttribute("null") == "true" ? null : element.InnerText;
                bool equal;
                if (m.Groups[5].Success)
                {
                    equal = actual == null;
                }
                else
                {
                    string expected = m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Success ? m.Groups[4].Value : m.Groups[6].Value;
                    equal = actual != null && actual.Equals(expected, StringComparison.OrdinalIgnoreCase);
                }
                if (equal != (m.Groups[2].Value == "="))
                {
                    return false;
                }
            }
            return true;
        }
    }

    internal static class Repository
    {
        internal static XmlDocument Load()
        {
            string file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                throw new ManagementException("The RPC server is unavailable. (WMI_REPOSITORY not found)");
            }
            XmlDocument document = new XmlDocument();
            document.Load(file);
            return document;
        }

        internal static IEnumerable<XmlElement> Elements(this XmlNodeList nodes)
        {
            foreach (XmlNode node in nodes)
            {
                if (node is XmlElement)
                {
                    yield return (XmlElement)node;
                }
            }
        }

        internal static XmlElement Find(XmlElement instance, string name)
        {
            foreach (XmlElement element in instance.ChildNodes.Elements())
            {
                if (element.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    return element;
                }
            }
            return null;
        }

        internal static PropertyData ToProperty(string name, XmlElement element)
        {
            if (element == null || element.GetAttribute("null") == "true")
            {
                return new PropertyData(name, null, CimType.String, false);
            }
            CimType type = element.HasAttribute("type") ? (CimType)Enum.Parse(typeof(CimType), element.GetAttribute("type")) : CimType.String;
            Type clrType = ClrType(type);
            if (element.GetAttribute("array") != "true")
            {
                return new PropertyData(element.Name, Convert.ChangeType(element.InnerText, clrType), type, false);
            }
            List<XmlElement> items = new List<XmlElement>(element.ChildNodes.Elements());
            Array values = Array.CreateInstance(clrType, items.Count);
            for (int i = 0; i < items.Count; i++)
            {
                values.SetValue(Convert.ChangeType(items[i].InnerText, clrType), i);
            }
            return new PropertyData(element.Name, values, type, true);
        }

        private static Type ClrType(CimType type)
        {
            switch (type)
            {
                case CimType.Boolean: return typeof(bool);
                case CimType.UInt16: return typeof(ushort);
                case CimType.UInt32: return typeof(uint);
                case CimType.UInt64: return typeof(ulong);
                default: return typeof(string);
            }
        }
    }
}
