/*
 * Reads Windows Management Instrumentation data, locally or on a remote host. A WMIConnection
 * holds the host, namespace and optional credentials, and opens its ManagementScope lazily the
 * first time Scope is read. WQLCommand and RegistryCommand both take a connection and draw on that
 * scope: the query connects when it runs, and the registry reader connects in its constructor.
 * Registry values come through the StdRegProv class by method name, with out parameters written
 * back into an args array. WMIHelper builds a fresh connection for each call to classify a host's
 * OS bitness.
 */
using System;
using System.Collections;
using System.Management;
using dradaria.agent.framework.exception;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// A connection to one WMI namespace on a host (root\cimv2 on this machine unless set).
    /// </summary>
    public class WMIConnection
    {
        /// <summary>
        /// Null until Connect succeeds, and null again after Disconnect. It is assigned only after
        /// scope.Connect() returns, so a failed attempt leaves the previous scope in place.
        /// </summary>
        private ManagementScope _Scope;

        public WMIConnection()
        {
            TargetNamespace = @"root\cimv2";
            HostName = "localhost";
        }

        public string TargetNamespace { get; set; }
        public string HostName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Reconnects whenever the held scope is missing or not connected, so callers never get
        /// null. Changing HostName or TargetNamespace takes effect only after the current scope is
        /// dropped.
        /// </summary>
        internal ManagementScope Scope
        {
            get
            {
                if (!IsConnected())
                {
                    Connect();
                }
                return _Scope;
            }
        }

        public void Connect()
        {
            ConnectionOptions options = new ConnectionOptions();
            // Credentials are set only when a user name is given. An empty UserName connects as
            // the current user, and Password is ignored in that case.
            if (!String.IsNullOrEmpty(UserName))
            {
                options.Username = UserName;
                options.Password = Password;
            }
            // Example: HostName host1 with the default namespace gives \\host1\root\cimv2.
            ManagementScope scope = new ManagementScope(@"\\" + HostName + @"\" + TargetNamespace, options);
            try
            {
                scope.Connect();
            }
            catch (UnauthorizedAccessException e)
            {
                // Access-denied is rewrapped so callers can tell it apart from other failures. Any
                // other exception from scope.Connect passes through unchanged.
                throw new WMIAccessDenyException("Access denied to " + scope.Path, e);
            }
            _Scope = scope;
        }

        public bool IsConnected()
        {
            return _Scope != null && _Scope.IsConnected;
        }

        public void Disconnect()
        {
            // Only drops the reference; the next read of Scope connects again.
            _Scope = null;
        }
    }

    public class WQLCommand
    {
        private readonly WMIConnection _Connection;

        public WQLCommand(WMIConnection connection)
        {
            _Connection = connection;
        }

        public string WQLQuery { get; set; }

        public ManagementObjectCollection ExecuteWQL()
        {
            // Reading Scope here connects on first use, so WQLQuery must be set before this call.
            // The caller owns the returned collection and disposes it.
            return new ManagementObjectSearcher(_Connection.Scope, new ObjectQuery(WQLQuery)).Get();
        }
    }

    public class WMIPropertyData
    {
        public WMIPropertyData(string name, string dataValue)
        {
            Name = name;
            DataValue = dataValue;
        }

        public string Name { get; private set; }
        /// <summary>
        /// The value as text, null when the value is missing.
        /// </summary>
        public string DataValue { get; private set; }
    }

    /// <summary>
    /// Registry reads through WMI's StdRegProv provider (root\default).
    /// </summary>
    public class RegistryCommand
    {
        /// <summary>
        /// Set on a 64-bit OS. Only recorded: Mono's registry has one view, so the reads are the
        /// same either way.
        /// </summary>
        public bool is64Bit;
        private readonly ManagementClass _StdRegProv;

        public RegistryCommand(WMIConnection connection)
        {
            // Reading connection.Scope connects now, so constructing a RegistryCommand can already
            // throw WMIAccessDenyException.
            _StdRegProv = new ManagementClass("StdRegProv");
            _StdRegProv.Scope = connection.Scope;
        }

        /// <summary>
        /// Names of the subkeys of subKey; with recursive, their subkeys too, as relative paths.
        /// A missing key has none.
        /// </summary>
        public ArrayList ListSubKeys(string rootKey, string subKey, bool recursive)
        {
            ArrayList names = new ArrayList();
            object[] args = new object[] { HiveOf(rootKey), subKey, null };
            // EnumKey's status comes back from InvokeMethod and the names land in args[2]. A
            // nonzero status or no names gives an empty list instead of an exception.
            if (Convert.ToUInt32(_StdRegProv.InvokeMethod("EnumKey", args)) == 0 && args[2] != null)
            {
                foreach (string name in (string[])args[2])
                {
                    names.Add(name);
                    if (recursive)
                    {
                        // Walks depth-first, adding each child right after its parent with the
                        // parent's name as a prefix. Example: Software holding A, which holds B,
                        // gives A and then A\B.
                        foreach (string child in ListSubKeys(rootKey, subKey + @"\" + name, true))
                        {
                            names.Add(name + @"\" + child);
                        }
                    }
                }
            }
            return names;
        }

        public byte[] GetBinaryValue(string rootKey, string subKey, string valueName)
        {
            // Gives null when the provider writes no value.
            return (byte[])Invoke("GetBinaryValue", rootKey, subKey, valueName);
        }

        /// <summary>
        /// Reads one value with the named StdRegProv method, e.g. GetStringValue or GetDWORDValue.
        /// </summary>
        public WMIPropertyData GetData(string rootKey, string subKey, string valueName, string methodName)
        {
            // A DWORD comes back as its decimal text.
            object value = Invoke(methodName, rootKey, subKey, valueName);
            return new WMIPropertyData(valueName, value == null ? null : value.ToString());
        }

        private object Invoke(string methodName, string rootKey, string subKey, string valueName)
        {
            object[] args = new object[] { HiveOf(rootKey), subKey, valueName, null };
            // The provider's status is dropped and only the out slot args[3] is read, so a missing
            // value and a failed read both give null.
            _StdRegProv.InvokeMethod(methodName, args);
            return args[3];
        }

        private static uint HiveOf(string rootKey)
        {
            // Root names compare case-insensitively, so "hkey_local_machine" works. Any other root
            // throws ArgumentException before a WMI call is made.
            switch (rootKey.ToUpperInvariant())
            {
                case "HKEY_CURRENT_USER":
                    return 0x80000001;
                case "HKEY_LOCAL_MACHINE":
                    return 0x80000002;
                default:
                    throw new ArgumentException("Unknown registry root " + rootKey);
            }
        }
    }

    public static class WMIHelper
    {
        private static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.LOCALASSETSCANNER);

        public enum OSArchitecture
        {
            UNKNOWN,
            THIRTY_TWO_BIT,
            SIXTY_FOUR_BIT
        }

        /// <summary>
        /// From Win32_OperatingSystem.OSArchitecture ("64-bit"); an OS that does not report it is
        /// 32-bit, and a host that does not answer is UNKNOWN.
        /// </summary>
        public static OSArchitecture GetOSArchitecture(string hostName, string userName, string password)
        {
            try
            {
                // Each call opens its own connection; nothing is cached between hosts.
                WMIConnection connection = new WMIConnection();
                connection.HostName = hostName;
                connection.UserName = userName;
                connection.Password = password;
                WQLCommand command = new WQLCommand(connection);
                command.WQLQuery = "select OSArchitecture from Win32_OperatingSystem";
                using (ManagementObjectCollection results = command.ExecuteWQL())
                {
                    // Only the first instance is read. Returning inside the loop still disposes
                    // the collection through using.
                    foreach (ManagementObject os in results)
                    {
                        object architecture = os.Properties["OSArchitecture"].Value;
                        // Example: "64-bit" gives SIXTY_FOUR_BIT and "32-bit" gives
                        // THIRTY_TWO_BIT.
                        return architecture != null && architecture.ToString().StartsWith("64") ? OSArchitecture.SIXTY_FOUR_BIT : OSArchitecture.THIRTY_TWO_BIT;
                    }
                }
            }
            catch (ManagementException e)
            {
                // Only ManagementException is caught, so WMIAccessDenyException and other errors
                // still reach the caller.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetOSArchitecture: ManagementException {0}", e.ToString());
                }
            }
            // Also reached when the query returns no instance.
            return OSArchitecture.UNKNOWN;
        }
    }
}
