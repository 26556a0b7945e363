/*
 * Collects hardware, operating-system and software inventory from a Windows host through WMI
 * queries in root\cimv2 and registry reads in root\default, and returns each result set keyed by a
 * WMI_QUERIES value. Scan and MinimumScan first walk a fixed chain of queries given by
 * GetNextQueryByName, each built by GetQuery and run by ExecQuery. Only if a chain step succeeds
 * do they go on to the allWqlQuery or minimumWqlQuery list, and Scan then adds five registry reads
 * built by GetRegistryQuery and run by ExecuteRegistryQuery. Each result row is a Dictionary from
 * property or value name to string, held in an ArrayList. Scan's OS version step sets
 * m_runFullOSQuery, which picks the next chain step, and m_lastQuerySucceeded carries each
 * execution's outcome to its return value.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using System.Management;
using System.Collections;

namespace dradaria.agent.framework.localAssetScanner {
    /// <summary>
    /// State lives on the instance between calls. m_runFullOSQuery is only rewritten when the
    /// version step succeeds, so a reused instance whose version query fails falls back to the
    /// decision from an earlier scan.
    /// </summary>
    public class NALADWmiProbe {
        #region Data Members
        /// <summary>
        /// Values between WQL_START and WQL_END name WMI class queries that GetQuery builds, and
        /// values between REG_START and REG_END name registry reads for GetRegistryQuery. WQL_START
        /// seeds the chain in GetNextQueryByName and WQL_END ends it, and GetQuery rejects all four
        /// start and end markers. The members also serve as dictionary keys in the scan results, so
        /// a member may be stored only once per scan.
        /// </summary>
        public enum WMI_QUERIES {
            WQL_START = 0,
            WQL_Win32_NetworkAdapter,
            WQL_Win32_NetworkAdapterConfiguration,
            WQL_Win32_ComputerSystem,
            WQL_Win32_ComputerSystemProduct,
            WQL_Win32_DiskDrive,
            WQL_Win32_CDROMDrive,
            WQL_Win32_PhysicalMedia,
            WQL_Win32_LogicalDisk, 
            WQL_Win32_VideoController,
            WQL_Win32_Processor,
            WQL_Win32_OperatingSystem_Version,
            WQL_Win32_OperatingSystem_FULL,
            /// <summary>
            /// The _Version, _FULL and plain members all query Win32_OperatingSystem with different
            /// property lists. The version step decides which of the other two runs.
            /// </summary>
            WQL_Win32_OperatingSystem,
            WQL_Win32_Environment,
            WQL_Win32_PerfRawData_PerfOS_System,
            WQL_Win32_Service,
            WQL_Win32_NetWorkConnection,
            WQL_Win32_PageFile,
            WQL_Win32_Share,
            WQL_Win32_Battery,
            WQL_Win32_PortableBattery,
            WQL_Win32_SystemEnclosure,
            WQL_Win32_PhysicalMemory,
            WQL_Win32_PhysicalMemoryArray,
            WQL_Win32_QuickFixEngineering,                
            WQL_Win32_BaseBoard,
            WQL_Win32_USBController,
            WQL_Win32_Printer,
            WQL_SoftwareLicensingProduct,
            WQL_END,
            REG_START,
            REG_HofFix32,
            REG_LicenseInfo,
            REG_Uninstall,
            REG_Uninstall32,
            REG_CurrentUser,
            REG_Winlogon,
            REG_WinlogonVista2K8,
            REG_END
        };

        /// <summary>
        /// Shared by all instances. Each log call below checks the level first, so the formatting
        /// call is skipped when that level is off.
        /// </summary>
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NALADWmiProbe)));

        /// <summary>
        /// Replaced with a new command on every ExecQuery call and bound to whichever connection
        /// that call ended up using.
        /// </summary>
        private WQLCommand m_wqlCommand = null;
        /// <summary>
        /// Replaced on every ExecuteRegistryQuery call, so the 64-bit flag set on it never carries
        /// over from an earlier host.
        /// </summary>
        private RegistryCommand m_regCommand = null;
        /// <summary>
        /// Outcome of the most recent ExecQuery or ExecuteRegistryQuery run. Both methods return
        /// this field, so it must be set on every path they finish through.
        /// </summary>
        private bool m_lastQuerySucceeded;
        /// <summary>
        /// Read only by GetNextQueryByName, when it picks the step after the OS version query. Scan
        /// sets it from the version result. MinimumScan never sets it, so there it keeps its
        /// earlier value, which is false on a new instance.
        /// </summary>
        private bool m_runFullOSQuery;
        private WMI_QUERIES m_lastQueryEnum;

        /// <summary>
        /// Namespace for every WQL query that GetQuery builds. ExecQuery compares it with the
        /// connection's TargetNamespace to decide whether it needs a new connection.
        /// </summary>
        private static string CIMV2 = "root\\cimv2";
        /// <summary>
        /// Scan runs these in this order once a chain query has succeeded. Each success is stored
        /// with Dictionary.Add, which throws ArgumentException on a duplicate key. An entry
        /// repeated here, or also reached by the chain, would therefore break the scan.
        /// </summary>
        public static WMI_QUERIES[] allWqlQuery = {            
            WMI_QUERIES.WQL_Win32_ComputerSystemProduct,
            WMI_QUERIES.WQL_Win32_DiskDrive,
            WMI_QUERIES.WQL_Win32_CDROMDrive,
            WMI_QUERIES.WQL_Win32_PhysicalMedia,            
            WMI_QUERIES.WQL_Win32_LogicalDisk, 
            WMI_QUERIES.WQL_Win32_VideoController,
            WMI_QUERIES.WQL_Win32_Processor,
            WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System,
            WMI_QUERIES.WQL_Win32_Service,
            WMI_QUERIES.WQL_Win32_NetWorkConnection,
            WMI_QUERIES.WQL_Win32_PageFile,
            WMI_QUERIES.WQL_Win32_Share,
            WMI_QUERIES.WQL_Win32_Battery,
            WMI_QUERIES.WQL_Win32_PortableBattery,
            WMI_QUERIES.WQL_Win32_SystemEnclosure,
            WMI_QUERIES.WQL_Win32_PhysicalMemory,
            WMI_QUERIES.WQL_Win32_PhysicalMemoryArray,
            WMI_QUERIES.WQL_Win32_BaseBoard,            
            WMI_QUERIES.WQL_Win32_USBController,
            WMI_QUERIES.WQL_Win32_Printer,
            WMI_QUERIES.WQL_Win32_QuickFixEngineering,
            WMI_QUERIES.WQL_SoftwareLicensingProduct,
        };

        /// <summary>
        /// MinimumScan runs this subset. It leaves out services, network connections, page files,
        /// shares, the base board, USB controllers, printers, hotfixes and licensing. The same
        /// no-duplicate rule with the chain applies.
        /// </summary>
        public static WMI_QUERIES[] minimumWqlQuery = {            
            WMI_QUERIES.WQL_Win32_ComputerSystemProduct,            
            WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System,
            WMI_QUERIES.WQL_Win32_DiskDrive,
            WMI_QUERIES.WQL_Win32_CDROMDrive,
            WMI_QUERIES.WQL_Win32_PhysicalMedia, 
            WMI_QUERIES.WQL_Win32_LogicalDisk, 
            WMI_QUERIES.WQL_Win32_VideoController,
            WMI_QUERIES.WQL_Win32_Processor,
            WMI_QUERIES.WQL_Win32_Battery,
            WMI_QUERIES.WQL_Win32_PortableBattery,
            WMI_QUERIES.WQL_Win32_SystemEnclosure,
            WMI_QUERIES.WQL_Win32_PhysicalMemory,
            WMI_QUERIES.WQL_Win32_PhysicalMemoryArray            
        };
        #endregion
        #region ctors
        /// <summary>
        /// Starts m_lastQuerySucceeded as true, so the flag reads as success until a query runs.
        /// m_runFullOSQuery keeps the bool default, false.
        /// </summary>
        public NALADWmiProbe() {
            if(Logger.IsDebugEnabled) {
                Logger.Debug("NALADWmiProbe ctor");
               
            }

            m_lastQuerySucceeded = true;
            m_lastQueryEnum = WMI_QUERIES.WQL_START;
        }
        #endregion

        #region Private_Methods

        /// <summary>
        /// Returns the successor in the fixed chain: WQL_START, NetworkAdapter,
        /// NetworkAdapterConfiguration, ComputerSystem, OperatingSystem_Version, then
        /// OperatingSystem_FULL or OperatingSystem, then WQL_END. Callers seed it with WQL_START
        /// and feed each result back in until WQL_END comes out. Any value outside the chain, such
        /// as a list member, also maps to WQL_END and would end a scan loop at once.
        /// </summary>
        public WMI_QUERIES GetNextQueryByName(WMIConnection wmiConnection, WMI_QUERIES queryEnum) {
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat(" GetNextQueryByName: last query was {0}", queryEnum.ToString());
            }

            WMI_QUERIES nextQueryE;
            switch(queryEnum) {
                case WMI_QUERIES.WQL_START:
                    nextQueryE = WMI_QUERIES.WQL_Win32_NetworkAdapter;
                    break;
                case WMI_QUERIES.WQL_Win32_NetworkAdapter:
                    nextQueryE = WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration;
                    break;
                case WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration:
                    nextQueryE = WMI_QUERIES.WQL_Win32_ComputerSystem;
                    break;
                case WMI_QUERIES.WQL_Win32_ComputerSystem:
                    nextQueryE = WMI_QUERIES.WQL_Win32_OperatingSystem_Version;
                    break;
                case WMI_QUERIES.WQL_Win32_OperatingSystem_Version:
                    // m_runFullOSQuery must already hold the version decision when this runs. Scan
                    // sets it between executing the version query and asking for its successor.
                    // For example, version 6.1.7601 sets it true, so the next step is
                    // OperatingSystem_FULL.
                    nextQueryE = m_runFullOSQuery ? WMI_QUERIES.WQL_Win32_OperatingSystem_FULL : WMI_QUERIES.WQL_Win32_OperatingSystem;
                    break;
                case WMI_QUERIES.WQL_Win32_OperatingSystem_FULL:
                    nextQueryE = WMI_QUERIES.WQL_END;
                    break;

                case WMI_QUERIES.WQL_Win32_OperatingSystem:
                    nextQueryE = WMI_QUERIES.WQL_END;
                    break;
                // Both OS queries and every non-chain value land on WQL_END. This guarantees that
                // the scan loops, whose only exit is WQL_END, terminate.
                default:
                    nextQueryE = WMI_QUERIES.WQL_END;
                    break;
            }

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("GetNextQueryByName next query is {0}", nextQueryE.ToString());
            }

            return nextQueryE;
        }
        #endregion


        #region Public_Methods
        /// <summary>
        /// Maps a query value to the cimv2 namespace and a SelectQuery over one class, a property
        /// list and an optional WHERE condition. It returns false, with both outputs null, for the
        /// markers, the registry values and any other value without a case. With a null condition
        /// the query has no WHERE clause. Win32_PhysicalMemory, for example, becomes roughly:
        /// select Capacity, DeviceLocator, ... from Win32_PhysicalMemory where DeviceLocator !=
        /// 'SYSTEM ROM'.
        /// </summary>
        public bool GetQuery(WMIConnection  wmiConnection, WMI_QUERIES queryEnum, out string nameSpace, out SelectQuery query) {
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("GetQuery: query({0})", queryEnum.ToString());
            }
            // Starts true, and only the default branch clears it. Every listed case must therefore
            // set className and propertyName before its break.
            bool bOk = true;
            // The outputs are assigned up front so that every return path leaves them set, as out
            // parameters require.
            query = null;
            nameSpace = null;
            string className = null;
            string condition = null;
            string[] propertyName = null;

            switch(queryEnum) {
                case WMI_QUERIES.WQL_Win32_NetworkAdapter:
                    nameSpace = CIMV2;
                    className = "Win32_NetworkAdapter";
                    propertyName = new String[] { "Description", "MACAddress", "DeviceID" };

                    break;
                case WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration:
                    nameSpace = CIMV2;
                    className = "Win32_NetworkAdapterConfiguration";
                    // IPAddress, DefaultIPGateway and DNSServerSearchOrder are string arrays in
                    // this class, so GetPropertyValueString joins each into one comma-separated
                    // value.
                    propertyName = new String[] { "Description", "MACAddress", "IPAddress", "DefaultIPGateway", "DNSServerSearchOrder", "DHCPServer" };
                    break;
                case WMI_QUERIES.WQL_Win32_ComputerSystem:
                    nameSpace = CIMV2;
                    className = "Win32_ComputerSystem";
                    propertyName = new String[] { "Name", "Domain", "Manufacturer", "Model", "SystemType", "TotalPhysicalMemory" };
                    break;
                case WMI_QUERIES.WQL_Win32_ComputerSystemProduct:
                    nameSpace = CIMV2;
                    className = "Win32_ComputerSystemProduct";
                    propertyName = new String[] { "IdentifyingNumber", "UUID" };
                    break;
                case WMI_QUERIES.WQL_Win32_DiskDrive:
                    nameSpace = CIMV2;
                    className = "Win32_DiskDrive";
                    propertyName = new String[] { "DeviceID", "Capabilities", "Size", "MediaType", "Model" };
                    break;
                case WMI_QUERIES.WQL_Win32_CDROMDrive:
                    nameSpace = CIMV2;
                    className = "Win32_CDROMDrive";
                    propertyName = new String[] { "DeviceID", "Capabilities", "Size", "MediaType" };
                    break;
                case WMI_QUERIES.WQL_Win32_PhysicalMedia:
                    nameSpace = CIMV2;
                    className = "Win32_PhysicalMedia";
                    propertyName = new String[] { "Tag", "SerialNumber" };
                    break;
                case WMI_QUERIES.WQL_Win32_LogicalDisk:
                    nameSpace = CIMV2;
                    className = "Win32_LogicalDisk";
                    propertyName = new String[] { "DeviceID", "ProviderName", "DriveType", "Size" };
                    break;
                case WMI_QUERIES.WQL_Win32_VideoController:
                    nameSpace = CIMV2;
                    className = "Win32_VideoController";
                    propertyName = new String[] { "DeviceID", "Name", "Description", "AdapterRAM" };
                    break;
                case WMI_QUERIES.WQL_Win32_Processor:
                    nameSpace = CIMV2;
                    className = "Win32_Processor";
                    propertyName = new String[] { "DeviceID", "Name", "Description", "ProcessorType", "ProcessorId", "MaxClockSpeed", "Architecture", "SocketDesignation" };
                    break;
                // Asks only for Version, a small first read. DetermineRunFullOSQuery uses its
                // value to choose between the two operating-system queries below.
                case WMI_QUERIES.WQL_Win32_OperatingSystem_Version:
                    nameSpace = CIMV2;
                    className = "Win32_OperatingSystem";
                    propertyName = new String[] { "Version" };
                    break;
                // Differs from the plain query only by adding OSArchitecture, OperatingSystemSKU
                // and SuiteMask. It runs when the version's major number is 6 or more.
                case WMI_QUERIES.WQL_Win32_OperatingSystem_FULL:
                    nameSpace = CIMV2;
                    className = "Win32_OperatingSystem";
                    propertyName = new String[] { "OSType", "Caption", "Version", "SerialNumber",  "ServicePackMajorVersion", "ServicePackMinorVersion", 
                        "CSDVersion", "LastBootUpTime",  "InstallDate", "LocalDateTime", 
                        "OSArchitecture", "OperatingSystemSKU", "OSProductSuite", "OtherTypeDescription", "SuiteMask", "Manufacturer"};
                    break;
                case WMI_QUERIES.WQL_Win32_OperatingSystem:
                    nameSpace = CIMV2;
                    className = "Win32_OperatingSystem";
                    propertyName = new String[] { "OSType", "Caption", "Version", "SerialNumber", "ServicePackMajorVersion", "ServicePackMinorVersion", 
                        "CSDVersion", "LastBootUpTime",  "InstallDate", "LocalDateTime", 
                        "OSProductSuite", "OtherTypeDescription", "Manufacturer"};
                    break;
                // Returns the three raw counter values as strings. No uptime conversion is done
                // here.
                case WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System:
                    nameSpace = CIMV2;
                    className = "Win32_PerfRawData_PerfOS_System";
                    propertyName = new String[] { "Timestamp_Object", "Frequency_Object", "SystemUpTime" };
                    break;
                case WMI_QUERIES.WQL_Win32_Service:
                    nameSpace = CIMV2;
                    className = "Win32_Service";
                    propertyName = new String[] { "Name", "PathName", "StartMode", "Caption", "StartName" };
                    break;
                case WMI_QUERIES.WQL_Win32_NetWorkConnection:
                    nameSpace = CIMV2;
                    className = "Win32_NetWorkConnection";
                    propertyName = new String[] { "LocalName", "RemotePath" };
                    break;
                case WMI_QUERIES.WQL_Win32_PageFile:
                    nameSpace = CIMV2;
                    className = "Win32_PageFile";
                    propertyName = new String[] { "Name", "FileSize" };
                    break;
                case WMI_QUERIES.WQL_Win32_Share:
                    nameSpace = CIMV2;
                    className = "Win32_Share";
                    propertyName = new String[] { "Name", "Path" };
                    break;
                case WMI_QUERIES.WQL_Win32_Battery:
                    nameSpace = CIMV2;
                    className = "Win32_Battery";
                    propertyName = new String[] { "DeviceID", "Name", "Description", "Chemistry", "DesignVoltage", "DesignCapacity" };
                    break;
                case WMI_QUERIES.WQL_Win32_PortableBattery:
                    nameSpace = CIMV2;
                    className = "Win32_PortableBattery";
                    propertyName = new String[] { "DeviceID", "Name", "Description", "Chemistry", "DesignVoltage", "DesignCapacity", "Location", "Manufacturer", "ManufactureDate" };
                    break;
                case WMI_QUERIES.WQL_Win32_SystemEnclosure:
                    nameSpace = CIMV2;
                    className = "Win32_SystemEnclosure";
                    // ChassisTypes is a UInt16 array, so it comes out comma-joined. For example,
                    // values 9 and 10 become "9, 10".
                    propertyName = new String[] { "ChassisTypes" };
                    break;
                case WMI_QUERIES.WQL_Win32_PhysicalMemory:
                    nameSpace = CIMV2;
                    className = "Win32_PhysicalMemory";
                    propertyName = new String[] { "Capacity", "DeviceLocator", "PartNumber", "SerialNumber", "MemoryType", "Manufacturer", "Speed" };
                    // Drops rows whose DeviceLocator is SYSTEM ROM, so only the other memory
                    // devices are listed.
                    condition = "DeviceLocator != 'SYSTEM ROM'";
                    break;
                case WMI_QUERIES.WQL_Win32_PhysicalMemoryArray:
                    nameSpace = CIMV2;
                    className = "Win32_PhysicalMemoryArray";
                    propertyName = new String[] { "MemoryDevices" };
                    break;
                case WMI_QUERIES.WQL_Win32_QuickFixEngineering:
                    nameSpace = CIMV2;
                    className = "Win32_QuickFixEngineering";
                    propertyName = new String[] { "Description ","Hotfixid"};
                    break;
                case WMI_QUERIES.WQL_Win32_BaseBoard:
                    nameSpace = CIMV2;
                    className = "Win32_BaseBoard";
                    propertyName = new String[] { "Manufacturer", "Product", "Version", "SerialNumber" };
                    break;
                case WMI_QUERIES.WQL_Win32_USBController:
                    nameSpace = CIMV2;
                    className = "Win32_USBController";
                    propertyName = new String[] { "Caption", "Manufacturer", "Status" };
                    break;
                case WMI_QUERIES.WQL_Win32_Printer:
                    nameSpace = CIMV2;
                    className = "Win32_Printer";
                    propertyName = new String[] { "DriverName", "PortName", "Name", "Default" };
                    break;
                case WMI_QUERIES.WQL_SoftwareLicensingProduct:
                    nameSpace = CIMV2;
                    className = "SoftwareLicensingProduct";
                    propertyName = new String[] { "Description", "PartialProductKey" };
                    // Filters by a fixed ApplicationID and keeps only products that have a
                    // PartialProductKey. The escaped quotes put the identifier in double quotes
                    // inside the WQL text.
                    condition = "ApplicationID=\"55c92734-d682-4d71-983e-d6ec3f16059f\" and PartialProductKey <> NULL";
                    break;
                case WMI_QUERIES.WQL_Win32_Environment:
                    nameSpace = CIMV2;
                    className = "Win32_Environment";
                    propertyName = new String[] { "VariableValue" };
                    // Matches UserName <SYSTEM>, so only the system-level PROCESSOR_ARCHITECTURE
                    // entry is returned, not per-user copies.
                    condition = "Name=\"PROCESSOR_ARCHITECTURE\" and UserName=\"<SYSTEM>\"";
                    break;
                default:
                    bOk = false;
                    break;
            }

            // SelectQuery builds the WQL text from the class, condition and property list.
            // ExecQuery later uses only its QueryString.
            if(bOk) {
                query = new SelectQuery(className, condition, propertyName);
                if(Logger.IsDebugEnabled) {
                    Logger.DebugFormat("GetQuery: query is ({0})", query.QueryString);
                }
            } else {
                if(Logger.IsDebugEnabled) {
                    Logger.DebugFormat("GetQuery: invalid query ({0})", queryEnum.ToString());
                }
            }

            return bOk;
        }

        /// <summary>
        /// Maps a registry query value to root\default, a hive name, a subkey path, and an
        /// attribute map from value name to the reader method used to fetch it. Any other value,
        /// including the WQL values and the markers, returns false with null strings and an empty
        /// map.
        /// </summary>
        public bool GetRegistryQuery(WMIConnection wmiConnection, WMI_QUERIES queryEnum, out string nameSpace, out string rootKey, out string subKey, out Dictionary<string, string> attributeMap) {
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("GetRegistryQuery: query({0})", queryEnum.ToString());
            }
            
            // The map is created before the switch, so it is non-null even on the false path.
            bool bOk = false; nameSpace = null; rootKey = null; subKey = null; attributeMap = new Dictionary<string, string>();
            
            switch(queryEnum) {
                case WMI_QUERIES.REG_LicenseInfo:
                    nameSpace = @"root\default";
                    rootKey = "HKEY_LOCAL_MACHINE";
                    subKey = @"Software\Microsoft\Windows NT\CurrentVersion";
                    // DigitalProductId is not read through the named method. ExecuteRegistryQuery
                    // recognises this name and reads and decodes the bytes itself.
                    attributeMap.Add("DigitalProductId", "GetBinaryValue");
                    attributeMap.Add("InstallDate", "GetDWORDValue");
                    bOk = true;
                    break;
                case WMI_QUERIES.REG_Uninstall:
                    nameSpace = @"root\default";
                    rootKey = "HKEY_LOCAL_MACHINE";
                    // Scan calls this one with bCurrentLevelOnly false, so each child key under
                    // Uninstall becomes its own result row with these seven values.
                    subKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                    attributeMap.Add("DisplayName", "GetStringValue");
                    attributeMap.Add("DisplayVersion", "GetStringValue");
                    attributeMap.Add("Publisher", "GetStringValue");
                    attributeMap.Add("InstallDate", "GetStringValue");
                    attributeMap.Add("UninstallString", "GetStringValue");
                    attributeMap.Add("ParentDisplayName", "GetStringValue");
                    attributeMap.Add("ReleaseType", "GetStringValue");
                    bOk = true;
                    break;
                case WMI_QUERIES.REG_CurrentUser:
                    nameSpace = @"root\default";
                    rootKey = "HKey_current_user";
                    subKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer";
                    attributeMap.Add("Logon User Name", "GetStringValue");
                    bOk = true;
                    break;
                case WMI_QUERIES.REG_Winlogon:
                    nameSpace = @"root\default";
                    rootKey = "HKEY_LOCAL_MACHINE";
                    subKey = @"Software\Microsoft\Windows NT\CurrentVersion\Winlogon";
                    attributeMap.Add("DefaultUserName", "GetStringValue");
                    attributeMap.Add("DefaultDomainName", "GetStringValue");
                    bOk = true;
                    break;
                case WMI_QUERIES.REG_WinlogonVista2K8:
                    nameSpace = @"root\default";
                    rootKey = "HKEY_LOCAL_MACHINE";
                    subKey = @"Software\Microsoft\Windows\CurrentVersion\Authentication\LogonUI";
                    // Scan runs this alongside REG_Winlogon and stores whichever of the two
                    // succeeds.
                    attributeMap.Add("LastLoggedOnSAMUser", "GetStringValue");
                    bOk = true;
                    break;
                default:
                    bOk = false;
                    break;
            }

            
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("GetRegistryQuery: nameSpace({0}) rootKey({1}) subKey({2}))", nameSpace, rootKey, subKey);
            }
            
            return bOk;
        }

        
        /// <summary>
        /// Builds the query through GetQuery and runs it. An unknown value returns false with
        /// results null rather than an empty list, and leaves m_lastQuerySucceeded as it was.
        /// </summary>
        public bool ExecQuery(WMIConnection wmiConnection, WMI_QUERIES queryEnum, out ArrayList results) {
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("ExecQuery: query({0})", queryEnum.ToString());
            }
            
            SelectQuery query;
            string nameSpace;
            if(GetQuery(wmiConnection, queryEnum, out nameSpace, out query)) {
                return ExecQuery(wmiConnection, nameSpace, query, out results);
            } 
            results = null;
            return false;
        }

        /// <summary>
        /// Runs one WQL query and turns each returned object into a Dictionary from property name
        /// to string, added in result order. It returns true only when the whole enumeration
        /// finishes. On a caught exception, any rows gathered so far stay in wqlResults but the
        /// return is false, and both scans then discard them.
        /// </summary>
        public bool ExecQuery(WMIConnection wmiConnection, string nameSpace, SelectQuery query, out ArrayList wqlResults) {

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("ExecQuery: query name is ({0})", query.QueryString);
            }

            // Cleared first, so any exception caught below leaves it false.
            m_lastQuerySucceeded = false;
            wqlResults = new ArrayList();
            
            try {
                // A null connection, or one aimed at another namespace, is replaced by a new
                // connection for nameSpace after the old one is disconnected. The parameter is
                // passed by value, so the replacement stays local to this call.
                if(wmiConnection == null ||  !wmiConnection.TargetNamespace.Equals(nameSpace)) {
                    WMIConnection connection= new WMIConnection();
                    connection.TargetNamespace = nameSpace;
                    if(wmiConnection != null) {
                        wmiConnection.Disconnect();
                        wmiConnection = null;
                    }
                    wmiConnection = connection;
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecQuery: query({0}) - new connection", query.QueryString);
                    }
                }
                
                // Connects on first use. A connection that is already open is reused without
                // reconnecting.
                if(!wmiConnection.IsConnected()) {
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecQuery: query({0}) - try re-connect", query.QueryString);
                    }
                    wmiConnection.Connect();
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecQuery: query({0}) - re-connected", query.QueryString);
                    }
                }

                m_wqlCommand = new WQLCommand(wmiConnection);
                m_wqlCommand.WQLQuery = query.QueryString;
                ManagementObjectCollection queryResults = m_wqlCommand.ExecuteWQL();
                

                if(Logger.IsDebugEnabled) {
                    Logger.DebugFormat("ExecQuery: results({0})", queryResults.Count);
                }
                foreach(ManagementObject results in queryResults) {
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecQuery: Path({0})", results.Path.ToString());
                    }
                    Dictionary<string, string> nameValue = new Dictionary<string, string>();

                    PropertyDataCollection properties = results.Properties;
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecQuery: Properties({0})", properties.Count);
                    }
                    // Null values are stored under their name rather than skipped, so a null
                    // property still appears as a key in the row.
                    foreach(PropertyData property in properties) {
                        if(property.Value != null) {
                            string value = GetPropertyValueString(wmiConnection, property);
                            if(Logger.IsDebugEnabled) {
                                Logger.DebugFormat("ExecQuery:Property: Name({0}) Type({1}) Value({2})", property.Name, property.Type, value);
                            }
                            nameValue.Add(property.Name, value);
                        } else {
                            if(Logger.IsDebugEnabled) {
                                Logger.DebugFormat("ExecQuery:Property: Name({0}) null)", property.Name);
                            }
                            nameValue.Add(property.Name, null);
                        }
                    }
                    // The row holds only strings, so disposing the ManagementObject right after
                    // copying its properties does not affect the stored data.
                    wqlResults.Add(nameValue);
                    results.Dispose();
                }
                queryResults.Dispose();
                m_lastQuerySucceeded = true;

            } catch(ManagementException e) {
                m_lastQuerySucceeded = false;
                if(Logger.IsErrorEnabled) {
                    Logger.ErrorFormat("ExecQuery: ManagementException {0}", e.ToString());
                    Logger.ErrorFormat("The query is {0}", query.QueryString);
                }
            } catch(WMIAccessDenyException e) {
                m_lastQuerySucceeded = false;
                if(Logger.IsErrorEnabled) {
                    // An empty or null UserName is logged as an empty string.
                    Logger.ErrorFormat("ExecQuery: AccessDenied user({0}) ", String.IsNullOrEmpty(wmiConnection.UserName) ? "" : wmiConnection.UserName);
                }

                if(Logger.IsErrorEnabled) {
                    Logger.ErrorFormat("ExecQuery: WMIAccessDenyException {0}", e.ToString());
                }
            } catch(GenericException e) {
                m_lastQuerySucceeded = false;
                if(Logger.IsErrorEnabled) {
                    Logger.ErrorFormat("ExecQuery: WMIGenericException {0}", e.ToString());
                }
            } catch(Exception e) {
                m_lastQuerySucceeded = false;
                if(Logger.IsErrorEnabled) {
                    Logger.ErrorFormat("ExecQuery: Exception {0}", e.ToString());
                }
            }

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("ExecQuery: {0}", m_lastQuerySucceeded ? "ok" : "nok");
            }
            return m_lastQuerySucceeded;
        }

        /// <summary>
        /// Turns a non-null property value into text. Scalars go through ToString and Trim, and
        /// arrays are joined element by element with a comma and a space. For example, a string
        /// array {"a", "b"} becomes "a, b", and a UInt16 array {3, 9} becomes "3, 9".
        /// </summary>
        private string GetPropertyValueString(WMIConnection wmiConnection, PropertyData property) {
            string value = "";
            if (property.IsArray == true) {
                try {
                    // Only String and UInt16 arrays get typed casts. Every other element type goes
                    // through a cast to object[].
                    switch (property.Type) {
                        case CimType.String:
                            string[] stringValueArray = (string[]) property.Value;
                            // Element 0 is read before the loop, so an empty array throws
                            // IndexOutOfRangeException and is handled by the catch below.
                            value = stringValueArray[0];
                            for (int i = 1; i < stringValueArray.Length; i++) {
                                value += ", ";
                                value += stringValueArray[i];
                            }
                            break;
                        case CimType.UInt16:
                            UInt16[] uint16ValueArray = (UInt16[]) property.Value;
                            value = uint16ValueArray[0].ToString();
                            for (int i = 1; i < uint16ValueArray.Length; i++) {
                                value += ", ";
                                value += uint16ValueArray[i].ToString();
                            }
                            break;
                        // A cast to object[] succeeds only for arrays of reference types.
                        // Value-type arrays other than UInt16, such as UInt32 or UInt64, throw
                        // InvalidCastException here and reach the catch.
                        default:
                            object[] objectValueArray = (object[]) property.Value;
                            value = objectValueArray[0].ToString();
                            for (int i = 1; i < objectValueArray.Length; i++) {
                                value += ", ";
                                value += objectValueArray[i].ToString();
                            }
                            break;
                    }
                } catch (Exception ex) {
                    if (Logger.IsErrorEnabled) {
                        Logger.ErrorFormat("GetPropertyValueString: exception is {0}", ex.ToString());
                    }
                    value = property.Value.ToString();
            }
            } else {
                // Only scalar text is trimmed. Joined array elements keep their own spacing.
                value = property.Value.ToString().Trim();
            }

            return value;
        }

        /// <summary>
        /// Looks up the registry target through GetRegistryQuery and runs it. The connection is
        /// passed by ref, so a replacement made for root\default comes back to the caller. Unknown
        /// values give false and null results.
        /// </summary>
        public bool ExecuteRegistryQuery(ref WMIConnection wmiConnection, WMI_QUERIES queryEnum, bool bCurrentLevelOnly, out ArrayList regQueryResults) {
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("ExecuteRegistryQuery");
            }

            string nameSpace;
            string rootKey;
            string subKey;
            Dictionary<string, string> attributeMap;

            if(GetRegistryQuery(wmiConnection, queryEnum, out nameSpace, out rootKey, out subKey, out attributeMap)) {
                return ExecuteRegistryQuery(ref wmiConnection, nameSpace, rootKey, subKey, attributeMap, bCurrentLevelOnly,out regQueryResults);
            }
            regQueryResults = null;
            return false;
        }

        /// <summary>
        /// Reads the mapped values and returns one Dictionary per key visited. With
        /// bCurrentLevelOnly, the only key visited is subKey. Otherwise each child of subKey is
        /// visited, plus subKey itself with a trailing backslash, and on a 64-bit target the same
        /// is repeated under the Wow6432Node copy. It returns true once the key loop finishes, even
        /// if some keys failed.
        /// </summary>
        public bool ExecuteRegistryQuery(ref WMIConnection wmiConnection, string nameSpace, string rootKey, string subKey, Dictionary<string, string> attributeMap, bool bCurrentLevelOnly, out ArrayList regQueryResults) {
            

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("ExecuteRegistryQuery: namespace ({0}), rootKey({1}), subKey({2}), currentLevelOnly is({3})", nameSpace, rootKey, subKey, bCurrentLevelOnly);
            }
            // Created before the try, so a failure leaves an empty list rather than null.
            regQueryResults = new ArrayList();

            try {
                // Because wmiConnection is passed by ref, a new connection for another namespace
                // replaces the caller's variable as well. The old connection is disconnected
                // first.
                if(wmiConnection == null || !wmiConnection.TargetNamespace.Equals(nameSpace)) {
                    WMIConnection connection= new WMIConnection();
                    connection.TargetNamespace = nameSpace;
                    if(wmiConnection != null) {
                        wmiConnection.Disconnect();
                        wmiConnection = null;
                    }
                    wmiConnection = connection;
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecuteRegistryQuery: new connection for {0}", nameSpace);
                    }
                }

                if(!wmiConnection.IsConnected()) {
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("InitializeRegConnection: prepare to connect");
                    }
                    wmiConnection.Connect();
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("InitializeRegConnection: connected");
                    }
                }

                m_regCommand = new RegistryCommand(wmiConnection);

                // Architecture comes from a separate WMIHelper call using the connection's host
                // and credentials. A 64-bit result flags the command and also turns on the
                // Wow6432Node pass below.
                WMIHelper.OSArchitecture osArchitecture = WMIHelper.GetOSArchitecture(wmiConnection.HostName, wmiConnection.UserName, wmiConnection.Password);
                if (osArchitecture== WMIHelper.OSArchitecture.SIXTY_FOUR_BIT){
                    m_regCommand.is64Bit = true;
                }

                if (Logger.IsDebugEnabled) {
                    Logger.DebugFormat("is64Bit is {0} ", m_regCommand.is64Bit);

                }

                
                ArrayList subKeys = new ArrayList();
                if(bCurrentLevelOnly) {
                    subKeys.Add(subKey);
                } else {
                    // Lists the direct children of subKey. Adding string.Empty makes the loop also
                    // emit subKey itself. For example, children A and B under Uninstall give
                    // ...\Uninstall\A, ...\Uninstall\B and ...\Uninstall\ with a trailing
                    // backslash.
                    ArrayList subKeysArray = m_regCommand.ListSubKeys(rootKey, subKey, false);
                    subKeysArray.Add(string.Empty);
                    
                    for(int i =0 ; i < subKeysArray.Count; i++) {
                        string newSubKey = subKey +  @"\" + subKeysArray[i];
                        subKeys.Add(newSubKey);
                    }
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("ExecuteRegistryQuery: SubKeys returned {0} entries", subKeysArray.Count);
                    }

                    // get KEYS from 32-bit registry hive on a 64-bit OS
                    if (osArchitecture == WMIHelper.OSArchitecture.SIXTY_FOUR_BIT) {
                        // Inserts Wow6432Node\ after the first 9 characters, the length of
                        // Software\. For Software\...\Uninstall this gives
                        // Software\Wow6432Node\...\Uninstall. This assumes subKey begins with
                        // Software\, and Insert throws ArgumentOutOfRangeException if subKey is
                        // shorter than 9 characters.
                        string subKey32 = subKey.Insert(@"Software\".Length, @"Wow6432Node\");
                        ArrayList subKeysArray32 = m_regCommand.ListSubKeys(rootKey, subKey32, false);
                        subKeysArray32.Add(string.Empty);

                        for (int i = 0; i < subKeysArray32.Count; i++) {
                            string newSubKey = subKey32 + @"\" + subKeysArray32[i];
                            subKeys.Add(newSubKey);
                        }
                        if (Logger.IsDebugEnabled) {
                            Logger.DebugFormat("ExecuteRegistryQuery: SubKeys32 returned {0} entries", subKeysArray32.Count);
                        }
                    }
                }

                if(Logger.IsDebugEnabled) {
                    Logger.DebugFormat("ExecuteRegistryQuery: ListSubKeys returned {0} entries", subKeys.Count);
                }
                foreach(string leafKey in subKeys) {
                    // A failure on one key drops only that key's dictionary and continues with the
                    // next key. Once the loop ends, the overall result is set to true anyway.
                    try {
                        Dictionary<string, string> regAttributeValueMap = new Dictionary<string, string>();
                        if(Logger.IsDebugEnabled) {
                            Logger.DebugFormat("ExecuteRegistryQuery: leafkey({0})", leafKey);
                        }
                        // Each mapped value name is read from the current key. Names cannot
                        // repeat, because they are the map's keys, so the Add calls below cannot
                        // collide.
                        foreach(KeyValuePair<string,string> entry in attributeMap) {
                            // The comparison ignores case. This name skips the mapped reader
                            // method: its bytes are read, trimmed by ExtractWindowsKeybits and
                            // decoded by DecodeWindowsKey.
                            if(string.Compare(entry.Key, "DigitalProductId", true) == 0) {
                                string regKeyStr = string.Empty;
                                if (Logger.IsDebugEnabled) {
                                    Logger.Debug("ExecuteRegistryQuery: Attempting to decode license key...");
                                }
                                try {
                                    Byte[] digitalId = m_regCommand.GetBinaryValue(rootKey, leafKey, entry.Key);
                                    Byte[] trimmedId = LicenseUtil.ExtractWindowsKeybits(digitalId);
                                    if (Logger.IsDebugEnabled) {
                                        Logger.DebugFormat("ExecuteRegistryQuery: {0} - Predecoded license bits: {1} bytes", entry.Key, trimmedId == null ? 0 : trimmedId.Length);
                                    }
                                    regKeyStr = LicenseUtil.DecodeWindowsKey(trimmedId);
                                    if (Logger.IsDebugEnabled) {
                                        Logger.DebugFormat("ExecuteRegistryQuery: {0} - License key decoded: {1}", entry.Key, !string.IsNullOrEmpty(regKeyStr));
                                    }
                                } catch (Exception e) {
                                    if (Logger.IsWarnEnabled) {
                                        Logger.WarnFormat("ExecuteRegistryQuery: Error retrieving license key: {0}", e.ToString());
                                    }
                                }
                                // Added even when reading or decoding failed, in which case the
                                // value is the empty string set above.
                                regAttributeValueMap.Add(entry.Key, regKeyStr);
                            } else {
                                // The mapped method name, such as GetStringValue or GetDWORDValue,
                                // is passed to GetData to choose how the value is read.
                                WMIPropertyData regKeyValue = m_regCommand.GetData(rootKey, leafKey, entry.Key, entry.Value);
                                if (Logger.IsDebugEnabled) {
                                    Logger.DebugFormat("ExecuteRegistryQuery: attribute({0}) value({1})", entry.Key, regKeyValue.DataValue);
                                }
                                regAttributeValueMap.Add(entry.Key, regKeyValue.DataValue);
                            }
                        }
                        regQueryResults.Add(regAttributeValueMap);
                    } catch (WMIAccessDenyException e) {
                        m_lastQuerySucceeded = false;
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("ExecuteRegistryQuery: AccessDenied user({0})", String.IsNullOrEmpty(wmiConnection.UserName) ? "" : wmiConnection.UserName);
                        }
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("ExecuteRegistryQuery: WMIAccessDenyException {0}", e.ToString());
                        }
                    } catch (ManagementException e) {
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("ExecuteRegistryQuery: Error: {0}", e.ToString());
                        }
                    }
                    
                }

                m_lastQuerySucceeded = true;


            } catch(ManagementException e) {
                m_lastQuerySucceeded = false;
                if(Logger.IsErrorEnabled) {
                    Logger.ErrorFormat("ExecuteRegistryQuery: ManagementException {0}", e.ToString());
                    Logger.ErrorFormat("Rootkey is {0}, subkey is {1}", rootKey, subKey);
                }
            } catch(GenericException e) {
                m_lastQuerySucceeded = false;
                if(Logger.IsErrorEnabled) {
                    Logger.ErrorFormat("ExecuteRegistryQuery: WMIGenericException {0}", e.ToString());
                }
            }

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("ExecuteRegistryQuery: {0}", m_lastQuerySucceeded ? "ok" : "nok");
            }
            return m_lastQuerySucceeded;
        }

        
        /// <summary>
        /// Runs the chain from GetNextQueryByName and, if any chain query succeeded, every query in
        /// minimumWqlQuery, storing each success under its query value. Unlike Scan, it stores the
        /// OS version result, does not update m_runFullOSQuery, and runs no registry reads. It
        /// returns true when at least one chain query succeeded, and failures in the list do not
        /// change that.
        /// </summary>
        public bool MinimumScan(out Dictionary<WMI_QUERIES, ArrayList> allWmiResults) {
            // A single connection object is handed to every ExecQuery call, which connects it on
            // first use.
            WMIConnection wmiConnection = new WMIConnection();

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("wmi minimum scan started");
            }


            bool bRes = false;
            bool returnRes = false;
            allWmiResults = new Dictionary<WMI_QUERIES, ArrayList>();

            WMI_QUERIES queryEnum = WMI_QUERIES.WQL_START;
            ArrayList wqlResults = null;

            // The only exit is WQL_END from GetNextQueryByName, so every chain path must end
            // there.
            while(true) {
                queryEnum = GetNextQueryByName(wmiConnection, queryEnum);

                if(queryEnum.Equals(WMI_QUERIES.WQL_END)) {
                    break;
                }
                bRes = ExecQuery(wmiConnection, queryEnum, out wqlResults);
                
                if(Logger.IsDebugEnabled) {
                    Logger.DebugFormat("NALADWmiProbe: AssetScan: query({0}) results({1}))", queryEnum, bRes ? "OK" : "NOK");
                }
                if(bRes){
                    returnRes = true;
                    allWmiResults.Add(queryEnum, wqlResults);
                }
            }

            // If every chain query failed, the list queries are skipped and an empty dictionary is
            // returned.
            if(returnRes) {
                foreach(WMI_QUERIES queryE in minimumWqlQuery) { 
                    bRes = ExecQuery(wmiConnection, queryE, out wqlResults);
                    if(bRes) {
                        allWmiResults.Add(queryE, wqlResults);
                    }
                    
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("NALADWmiProbe: AssetScan: query({0}) results({1}))", queryE, bRes ? "OK" : "NOK");
                    }
                    
                }       
                
            }
            
            // bRes holds only the last query's outcome, so this logged status can differ from the
            // value returned.
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("wmi minimumscan ended with status {0}", (bRes ? "OK" : "NOK"));
            }

            return returnRes;
        }

        /// <summary>
        /// Reads Version from the first row that has it and returns true when its major number is 6
        /// or more. For example, 6.1.7601 gives major 6, so true, while 5.2.3790 gives 5, so false.
        /// A null or empty version, no such row, or a string that Version cannot parse (such as a
        /// bare "10" with no minor part, which throws ArgumentException and is logged) all give
        /// false.
        /// </summary>
        private bool DetermineRunFullOSQuery(ArrayList results) {
            bool bRes = false;
            try {
                foreach(Dictionary<string, string> resultsDict in results) {
                    if(resultsDict.ContainsKey("Version")) {
                        string version = resultsDict["Version"];
                        if(string.IsNullOrEmpty(version)) {
                            // Each break leaves the loop at the first row that has a Version key,
                            // whatever its value, so later rows are never checked.
                            break;
                        }
                        Version v = new Version(version);
                        if(v.Major < 6) {
                            break;
                        }
                        // Windows Vista, 2008, Windows 7 or greater: run the full query
                        bRes = true;
                        break;
                    }
                }
            }catch(Exception e) {
                if(Logger.IsErrorEnabled){
                    Logger.Error("DetermineRunFullOSQuery 127.0.0.1: ", e);
                }
            }
            return bRes;
            

        }


        /// <summary>
        /// Runs the same chain as MinimumScan, then every query in allWqlQuery, then five registry
        /// reads. The OS version step only sets m_runFullOSQuery and is neither stored nor counted
        /// toward success. It returns true when any other chain query succeeded, and the later
        /// queries only add entries.
        /// </summary>
        public bool Scan( out Dictionary<WMI_QUERIES, ArrayList> allWmiResults) {
            
            WMIConnection wmiConnection = new WMIConnection();

            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("wmi scan started");
            }


            bool bRes = false; // this is for sub-scan results
            bool returnRes = false; // this is for overall scan results

            allWmiResults = new Dictionary<WMI_QUERIES, ArrayList>();

            WMI_QUERIES queryEnum = WMI_QUERIES.WQL_START;
            ArrayList wqlResults = null;
            

            while(true) {
                queryEnum = GetNextQueryByName(wmiConnection, queryEnum);

                if(queryEnum.Equals(WMI_QUERIES.WQL_END)) {
                    break;
                }
                bRes = ExecQuery(wmiConnection, queryEnum, out wqlResults);
                
                if(Logger.IsDebugEnabled) {
                    Logger.DebugFormat("NALADWmiProbe: AssetScan: query({0}) results({1}))", queryEnum, bRes ? "OK" : "NOK");
                }
                // The version result must be handled here, before the loop asks GetNextQueryByName
                // for the next step, because that call reads m_runFullOSQuery. If the version
                // query fails, the field keeps its previous value.
                if(queryEnum == WMI_QUERIES.WQL_Win32_OperatingSystem_Version && bRes!=false) {
                    m_runFullOSQuery = DetermineRunFullOSQuery(wqlResults);

                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("NALADWmiProbe: 127.0.0.1 RunFullOSQuery: {0}", m_runFullOSQuery ? "YES" : "NO");
                    }
                } else { //if it is Win32_OperatingSystem_Version, don't intent to log it in asset results
                    if(bRes) {
                        returnRes = true; // we got something from this localhost - it is actually returning something

                        if(Logger.IsDebugEnabled) {
                            Logger.DebugFormat("NALADWmiProbe: Required scan succeeded");
                        }

                        allWmiResults.Add(queryEnum, wqlResults);
                    }
                }

            }
             
            // Skipped entirely when no stored chain query succeeded, which leaves an empty
            // dictionary.
            if(returnRes) {
                foreach(WMI_QUERIES queryE in allWqlQuery) {
                    bRes = ExecQuery(wmiConnection, queryE, out wqlResults);
                    if(bRes) {
                        allWmiResults.Add(queryE, wqlResults);
                    }
                    
                    if(Logger.IsDebugEnabled) {
                        Logger.DebugFormat("NALADWmiProbe: AssetScan: query({0}) results({1}))", queryE, bRes ? "OK" : "NOK");
                    }
                    
                }

                // add all the registry query one by one - once register query success then call add
                ArrayList regQueryResults;
                // LicenseInfo, CurrentUser and both Winlogon reads look only at their own key,
                // while Uninstall walks its child keys, including the 64-bit copy. wmiConnection
                // is passed by ref, so a connection the first call replaces for root\default is
                // reused by the later calls.
                if(ExecuteRegistryQuery(ref wmiConnection, WMI_QUERIES.REG_LicenseInfo, true, out regQueryResults)) {
                    allWmiResults.Add(WMI_QUERIES.REG_LicenseInfo, regQueryResults);
                }
                if(ExecuteRegistryQuery(ref wmiConnection, WMI_QUERIES.REG_Uninstall, false, out regQueryResults)) {
                    allWmiResults.Add(WMI_QUERIES.REG_Uninstall, regQueryResults);
                } 
                if(ExecuteRegistryQuery(ref wmiConnection, WMI_QUERIES.REG_CurrentUser, true, out regQueryResults)) {
                    allWmiResults.Add(WMI_QUERIES.REG_CurrentUser, regQueryResults);
                }
                if(ExecuteRegistryQuery(ref wmiConnection, WMI_QUERIES.REG_Winlogon, true, out regQueryResults)) {
                    allWmiResults.Add(WMI_QUERIES.REG_Winlogon, regQueryResults);
                }
                if(ExecuteRegistryQuery(ref wmiConnection, WMI_QUERIES.REG_WinlogonVista2K8, true, out regQueryResults)) {
                    allWmiResults.Add(WMI_QUERIES.REG_WinlogonVista2K8, regQueryResults);
                }                
            }

            

            // As in MinimumScan, bRes reflects only the last WQL list query, not the registry
            // reads or the returned status.
            if(Logger.IsDebugEnabled) {
                Logger.DebugFormat("wmi scan ended with status {0}", (bRes ? "OK" : "NOK"));
            }

            return returnRes;
        }
        #endregion        

    }
}
