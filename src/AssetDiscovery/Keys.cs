namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Names of the task parameters. The discovery switches and their settings sit in the
    /// Hashtable under ASSET_DISCO_PROPERTY.
    /// </summary>
    public static class Keys
    {
        public const string ASSET_DISCO_PROPERTY = "ASSET_DISCO_PROPERTY";

        public const string ASSET_DISCO_ASIGRA = "XABACKUP";
        public const string ASIGRA_DISCO_URI = "XATARGET_URI";
        public const string ASIGRA_DISCO_PORT = "XAPORT";
        public const string ASIGRA_DISCO_USERNAME = "XAUSERNAME";
        public const string ASIGRA_DISCO_PASSWORD = "XAPASSWORD";

        public const string ASSET_DISCO_BACKUP_EXEC = "BACKUPEXEC";
        public const string EXEC_DISCO_INSTANCE = "BEINSTANCE";
        public const string EXEC_DISCO_ACCOUNT = "BEACCOUNT";
        public const string EXEC_DISCO_PASSWORD = "BEPASSWORD";
        public const string EXEC_DISCO_DB = "BEDATABASE";

        public const string ASSET_DISCO_SNMP = "SNMP";
        public const string SNMP_COMMUNITY = "SNMPCOMMUNITY";
        public const string SNMP_PORT = "SNMPPORT";

        public const string ASSET_DISCO_PORT_PROBE = "PORTPROBE";
        public const string PORT_PROBE_PORTS = "PORTPROBEPORTS";
    }

    public static class RAMKeys
    {
        public static readonly string[] FIELDS = new string[] { "Location", "PartNumber", "SerialNumber", "Type", "Manufacturer", "Speed" };
        public static readonly string[] KEYS = new string[] { "Location" };
    }

    public static class MotherboardKeys
    {
        public static readonly string[] FIELDS = new string[] { "Manufacturer", "Product", "Version", "SerialNumber" };
        public static readonly string[] KEYS = new string[] { "Product", "SerialNumber" };
    }

    public static class ProcessorKeys
    {
        public static readonly string[] FIELDS = new string[] { "CPUID", "MaxClockSpeed", "Description", "Name", "ProcessorID", "ProcessorType", "Architecture" };
        public static readonly string[] KEYS = new string[] { "CPUID" };
    }

    public static class LogicalDeviceKeys
    {
        public static readonly string[] FIELDS = new string[] { "VolumeName", "MaxCapacity", "ProviderName", "DriveType" };
        public static readonly string[] KEYS = new string[] { "VolumeName" };
    }

    public static class MappedDriveKeys
    {
        public static readonly string[] FIELDS = new string[] { "DriveName", "RemotePath" };
        public static readonly string[] KEYS = new string[] { "DriveName" };
    }

    public static class MediaAccessDeviceKeys
    {
        public static readonly string[] FIELDS = new string[] { "UniqueID", "Capabilities", "Capacity", "ModelNumber", "MediaType", "SerialNumber" };
        public static readonly string[] KEYS = new string[] { "UniqueID" };
    }

    public static class FolderForShareKeys
    {
        public static readonly string[] FIELDS = new string[] { "ShareName", "Path" };
        public static readonly string[] KEYS = new string[] { "ShareName" };
    }

    public static class VideoControllerKeys
    {
        public static readonly string[] FIELDS = new string[] { "VideoControllerID", "AdapterRAM", "Name", "Description" };
        public static readonly string[] KEYS = new string[] { "VideoControllerID" };
    }

    public static class ApplicationKeys
    {
        public static readonly string[] FIELDS = new string[] { "DisplayName", "Publisher", "Version", "ProductId", "LicenseKey", "LicenseType", "InstallationDate" };
        public static readonly string[] KEYS = new string[] { "DisplayName", "Publisher", "Version" };
    }

    public static class PageFileKeys
    {
        public static readonly string[] FIELDS = new string[] { "FileName", "FileSize" };
        public static readonly string[] KEYS = new string[] { "FileName" };
    }

    public static class ServiceKeys
    {
        public static readonly string[] FIELDS = new string[] { "ServiceName", "ExecutableName", "StartupType", "UserAccount", "Caption" };
        public static readonly string[] KEYS = new string[] { "ServiceName" };
    }

    public static class USBDeviceKeys
    {
        public static readonly string[] FIELDS = new string[] { "Caption", "Manufacturer", "Status" };
        public static readonly string[] KEYS = new string[] { "Caption" };
    }

    public static class PrinterKeys
    {
        public static readonly string[] FIELDS = new string[] { "Name", "Path", "Port", "SystemDefault" };
        public static readonly string[] KEYS = new string[] { "Path" };
    }

    public static class LastLoginUserKeys
    {
        public static readonly string[] FIELDS = new string[] { "username", "userdomain", "stillloggedin" };
        public static readonly string[] KEYS = new string[] { "username", "userdomain" };
    }

    public static class BatteryKeys
    {
        public static readonly string[] FIELDS = new string[] { "BatteryDeviceID", "BatteryName", "Description", "Chemistry", "DesignVoltage", "DesignCapacity", "Location", "Manufacturer", "ManufacturerDate" };
        public static readonly string[] KEYS = new string[] { "BatteryDeviceID" };
    }

    public static class ComputerSystemKeys
    {
        public static readonly string[] FIELDS = new string[] { "NetbiosName", "Domain", "Manufacturer", "Model", "SystemType", "SerialNumber", "UUID", "TotalPhysicalMemory", "PopulatedMemory_Slots", "TotalMemory_Slots", "ChassisType", "qstenabled" };
        public static readonly string[] KEYS = new string[] { "NetbiosName" };
    }

    public static class OperatingSystemKeys
    {
        public static readonly string[] FIELDS = new string[] { "ReportedOS", "Version", "CSDVersion", "ServicePackMajor", "ServicePackMinor", "SerialNumber", "OSType", "OSArchitecture", "OperatingSystemSKU", "OSProductSuite", "OtherTypeDescription", "SuiteMask", "Publisher", "InstallDate", "LastBootUpTime", "TimeSystemUp", "LicenseKey", "LicenseType" };
        public static readonly string[] KEYS = new string[] { "SerialNumber" };
    }

    public static class NetworkAdapterKeys
    {
        public static readonly string[] FIELDS = new string[] { "AdapterID", "MACAddress", "Description" };
        public static readonly string[] KEYS = new string[] { "MACAddress" };
    }

    public static class NetworkAdapterConfigurationKeys
    {
        public static readonly string[] FIELDS = new string[] { "Description", "MACAddress", "IPAddresses", "Gateway", "DNSServer", "DHCPServer", "AdapterType", "HostName" };
        public static readonly string[] KEYS = new string[] { "MACAddress", "IPAddresses" };
    }

    public static class BackupKeys
    {
        public static readonly string[] BACKUPSET_FIELDS = new string[] { "DiscoveryType", "JobType", "JobGuid", "JobName", "DeviceName", "SetDesc", "JobSchedule" };
        public static readonly string[] BACKUPSET_KEYS = new string[] { "DiscoveryType", "JobGuid" };
        public static readonly string[] BACKUPCONFIG_FIELDS = new string[] { "DiscoveryType", "TargetURI", "Port", "Instance", "DBName", "Account", "Password" };
        public static readonly string[] BACKUPCONFIG_KEYS = new string[] { "DiscoveryType" };
    }
}
