/*
 * Gathers the local machine's hardware, software, network and user inventory and packages it as
 * T_AssetData. A single instance is built when the class loads. It registers collector builders
 * with AssetDiscoFactory and passes itself to three of them, so they can read the DTO request that
 * DoFullScan stores. InitialCheck and DoFullScan get WMI and registry results from NALADWmiProbe
 * as lists of string dictionaries keyed by query, and FormatWMIData turns each list into a named
 * CIM table; DoFullScan then appends the tables from the other collectors. DoSimpleScan reports
 * only the logged-on user, and it shares the last-user state saved in DiscoveryConfig with
 * FormatWMIData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.Monitoring.MemoryMonitoring;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.util.NAPortProbe;
using dradaria.agent.framework.WindowsUpdate;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.framework.localAssetScanner {
    /// <summary>
    /// Implements IDTORequestProvider so that collectors handed this instance can read the current
    /// full scan's request through RequestDTO.
    /// </summary>
    public class NALocalAssetScanner : IDTORequestProvider {
        #region "Properties"
        /// <summary>
        /// Returns the one instance created by the static initializer. There is no public
        /// constructor, so every caller shares the same WMI probe and the same stored DTO request.
        /// </summary>
        public static NALocalAssetScanner Instance { get { return _Instance; } }
        /// <summary>
        /// Static so the constructor, which runs during static initialisation, can already log.
        /// Most messages below are wrapped in IsDebugEnabled or IsErrorEnabled checks so their
        /// formatting is skipped when that level is off.
        /// </summary>
        public static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.MemoryMonitor);
		private const string WindowsLicenseClass = "SoftwareLicensingProduct";
		private const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";
        /// <summary>
        /// Passed to GetLastLoggedInUser.GetLoggedInUser as the target machine, in both the full
        /// scan's user section and the simple scan.
        /// </summary>
        public static readonly string LOCALHOST = "127.0.0.1";
		#endregion

        #region ----Declaration of global variables ---
        /// <summary>
        /// Created once in the constructor and reused by InitialCheck through MinimumScan and by
        /// DoFullScan through Scan. Both calls fill the query-to-records map that FormatWMIData
        /// consumes.
        /// </summary>
        private NALADWmiProbe m_wmiProbe;

        #endregion
        /// <summary>
        /// Static field initialisers run in declaration order, so logger and LOCALHOST above are
        /// already set when this constructor call runs. Moving this line above them would leave
        /// logger null inside the constructor.
        /// </summary>
        private static NALocalAssetScanner _Instance = new NALocalAssetScanner();
        /// <summary>
        /// Null until the first DoFullScan call. That call stores its task parameters here before
        /// any collector runs, and RequestDTO hands them out. Each later full scan replaces the
        /// value, so it holds the request of the most recent call.
        /// </summary>
        private DTORequest _dtoRequest;
        /// <summary>
        /// Collector types requested from the factory in DoFullScan, in this order. The Liebert and
        /// Backup entries are still passed to GetAssetCollectors, but DoFullScan skips any
        /// collector of those two types.
        /// </summary>
        private AssetDiscoFactory.AssetCollectorType[] _discoTypes;

        /// <summary>
        /// Private, so only the static field creates the instance. It builds the WMI probe and
        /// registers the builders. The SNMP, port-probe and backup builders receive this instance
        /// as their IDTORequestProvider; the WSUS builder is created without it.
        /// </summary>
        private NALocalAssetScanner()
        {
            if (logger.IsDebugEnabled) logger.DebugFormat("NALocalAssetScanner ctor");

            m_wmiProbe = new NALADWmiProbe();

            // Registration happens once per process, because the constructor runs only once, when
            // the static instance is created.
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NALADSnmpProbe.SnmpProbeBuilder(this));
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NAPortProbeBuilder(this));
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NABackup.NABackupBuilder(this));
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new WsusScanner.WsusScannerBuilder());
            _discoTypes = new[] 
            { 
                AssetDiscoFactory.AssetCollectorType.ASB, 
                AssetDiscoFactory.AssetCollectorType.Snmp, 
                AssetDiscoFactory.AssetCollectorType.PortProbe, 
                AssetDiscoFactory.AssetCollectorType.Wsus,
                AssetDiscoFactory.AssetCollectorType.Liebert, 
                AssetDiscoFactory.AssetCollectorType.Backup,
            };
        }

        #region IDTORequestProvider Members

        /// <summary>
        /// Exposes the request saved by DoFullScan. It returns null if no full scan has run yet.
        /// </summary>
        public DTORequest RequestDTO { get { return _dtoRequest; } }

        /// <summary>
        /// Runs the reduced WMI query set and converts it into an asset. It returns null when
        /// MinimumScan reports failure or when any step throws, because the exception is logged
        /// here and not passed to the caller. The bool returned by FormatWMIData is ignored, so a
        /// partly filled table list is still packaged.
        /// </summary>
        public T_AssetData InitialCheck() {
            
            if (logger.IsDebugEnabled) logger.DebugFormat("NALocalAssetScanner InitialCheck started");
            T_AssetData assetData = null;

            try {
                Dictionary<NALADWmiProbe.WMI_QUERIES, ArrayList> wmiResults = null;

                if (m_wmiProbe.MinimumScan(out wmiResults)) {
                    List<T_CimData> cims;
                    // QST is passed as false, so the minimal check never probes QST and qstenabled
                    // is reported as 0.
                    FormatWMIData(wmiResults, false, out cims);
                    assetData = CimHelper.CreateLocalAssetData(cims.ToArray(), null);

                    // The report lines are built only when debug logging is on, so normal runs
                    // skip the OutputAssetData call entirely.
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("");
                        logger.DebugFormat("*** Local Asset Discovery report ***");
                        String[] outputData = CimHelper.OutputAssetData(assetData);
                        foreach (String line in outputData)
                            logger.Debug(line);
                    }
                }
            } catch (Exception e) {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("LocalAssetDiscovery DoSelfRegistrationScan exception {0}", e.ToString());
            }

            if (logger.IsDebugEnabled) logger.DebugFormat("NALocalAssetScanner InitialCheck ended");

            return assetData;
        }

        /// <summary>
        /// Merges the full WMI scan with the tables from each registered collector into one asset.
        /// ErrorMessage starts as null, and each collector's non-empty message is appended with no
        /// separator; C# treats null plus text as the text, so two messages arrive joined together.
        /// Unlike InitialCheck, exceptions are logged and then rethrown to the caller.
        /// </summary>
        public T_AssetData DoFullScan(DTORequest taskParameters, out string ErrorMessage) {

            if (logger.IsDebugEnabled) logger.DebugFormat("NALocalAssetScanner DoFullScan started");
            // Called for its side effects ahead of the WMI scan. It sits outside the try, so an
            // exception from it reaches the caller before _dtoRequest is replaced or ErrorMessage
            // is set.
            WindowsUpdate.WindowsUpdate.Instance.Updates(WindowsUpdateClient.Quick, false); 

            T_AssetData assetData = null;
            // Stored before any collector runs, so the collectors built with this instance read
            // the current request through RequestDTO.
            _dtoRequest = taskParameters;
            ErrorMessage = null;
            try {
                Dictionary<NALADWmiProbe.WMI_QUERIES, ArrayList> wmiResults = null;
                // If Scan returns false, no collector runs and the method returns null with
                // ErrorMessage still null.
                if (m_wmiProbe.Scan(out wmiResults)) {
                    // QST is probed only on full scans. Its result becomes the qstenabled field of
                    // the ComputerSystem table.
                    bool bIsQstEnabled = CheckQstEnabled();
                    List<T_CimData> tMainCims = new List<T_CimData>();
                    FormatWMIData(wmiResults, bIsQstEnabled, out tMainCims);

                    // Each collector's GetAssetDiscoData runs in turn, in the order the factory
                    // returns them. A collector that throws ends the loop and the whole full scan
                    // through the rethrow below.
                    foreach (IAssetCollector aCollector in AssetDiscoFactory.Instance.GetAssetCollectors(_discoTypes)) {

                        if (aCollector.CollectorType == AssetDiscoFactory.AssetCollectorType.Liebert ||
                        aCollector.CollectorType == AssetDiscoFactory.AssetCollectorType.Backup) continue;
                            T_CimHolder holder = aCollector.GetAssetDiscoData();
                        logger.InfoFormat("Data processing started for CIM Collector: '{0}'", aCollector.CollectorType.ToString());
                            // Null or empty arrays add nothing. The logged count covers only the
                            // first table's records, not every table in the holder.
                            if (holder.CimDataArray != null && holder.CimDataArray.Length > 0) {
                            tMainCims.AddRange(holder.CimDataArray);
                            if (holder.CimDataArray[0].cimRecords != null)
                                logger.InfoFormat("Total Count '{0}'", holder.CimDataArray[0].cimRecords.Length);
                            }
                            if (!string.IsNullOrEmpty(holder.ErrorMessage))
                                ErrorMessage += holder.ErrorMessage;
                            logger.InfoFormat("Data processing Completed for CIM Collector: '{0}'", aCollector.CollectorType.ToString());
                    }
                    // WMI tables come first, followed by the collector tables in loop order.
                    assetData = CimHelper.CreateLocalAssetData(tMainCims.ToArray(), null);
                }
            } catch (Exception eEx) {
                logger.InfoFormat("Exception thrown in LocalAssetDiscovery : {0}", eEx.Message);
                // The bare throw keeps the original stack trace. The exception is logged only at
                // Info level before it reaches the caller.
                throw; 
            }

            logger.DebugFormat("NALocalAssetScanner DoFullScan ended. Errormessage: {0}", ErrorMessage);
            return assetData;
        }

        /// <summary>
        /// Creates a fresh NAQSTProbe and returns its AssetScan result. Any exception counts as
        /// false, so a failing probe only turns off QST reporting instead of failing the full scan.
        /// </summary>
        private bool CheckQstEnabled() {
            bool bQstEnabled = false;
            try {
                NAQSTProbe qstProbe = new NAQSTProbe();
                bQstEnabled = qstProbe.AssetScan();
            } catch (Exception ex) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat("LocalAssetDiscovery CheckQstEnabled exception {0}", ex.ToString());
                }
            }
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("QST scan {0}", (bQstEnabled ? "succeeded" : "failed"));
        	}
            return bQstEnabled;
        }

        /// <summary>
        /// Converts the WMI and registry result map into CIM tables appended to tCims. Most
        /// sections check their query key, loop over the records and wrap each record in its own
        /// try, so one bad record is logged with its index and skipped while the rest continue.
        /// ComputerSystem, OperatingSystem and the two network lists are filled along the way and
        /// added as tables only at the end. Returns false when a required list is null or the whole
        /// conversion throws; both callers ignore the result.
        /// </summary>
        private bool FormatWMIData(Dictionary<NALADWmiProbe.WMI_QUERIES, ArrayList> wmiResults, bool bIsQstEnabled, out List<T_CimData> tCims) {
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("FormatWMIData started");
            }
            // Allocated before anything else, so the out parameter is set even when the method
            // returns early or lands in the outer catch.
            tCims = new List<T_CimData>();

            // These four collections gather fields from several sections and become tables only
            // after the main block. That lets later sections keep adding to computerSystem and
            // operatingSystem.
            Dictionary<string, string> computerSystem = new Dictionary<string, string>();
            Dictionary<string, string> operatingSystem = new Dictionary<string, string>();
            List<Dictionary<string, string>> networkAdapter = new List<Dictionary<string, string>>(); 
            List<Dictionary<string, string>> networkAdapterConfig = new List<Dictionary<string, string>>();
            
            // Reused by most sections as a 1-based record counter. It only feeds the error log
            // messages.
            int index = 0;
            // UTCTimeStr is set from LocalDateTime by the operating-system sections and read later
            // by the performance-counter section, so those sections must keep this order.
            String lastBootUpTimeStr = "", UTCTimeStr = "";
            try {
            // With a null map every section is skipped, yet the four tables at the end are still
            // added, empty, along with qstenabled.
            if (wmiResults != null) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("PrepareData: WMI_QUERIES({0})", wmiResults.Count);
                }
                #region "****  WQL_Win32_ComputerSystem  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem)) {
                    ArrayList computerSystemList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem];
                    if (computerSystemList != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem({0})", computerSystemList.Count);
                        }
                        index = 0;
                        // Fields from every returned record are written into the single
                        // computerSystem dictionary. The key mapping renames the WMI Name property
                        // to NetbiosName.
                        foreach (Dictionary<string, string> o in computerSystemList) {
                            index++;
                            try {
                                CimHelper.AddDataValue(computerSystem, "Domain", o["Domain"]);
                                CimHelper.AddDataValue(computerSystem, "Manufacturer", o["Manufacturer"]);
                                CimHelper.AddDataValue(computerSystem, "Model", o["Model"]);
                                CimHelper.AddDataValue(computerSystem, "NetbiosName", o["Name"]);
                                CimHelper.AddDataValue(computerSystem, "SystemType", o["SystemType"]);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                #region "****  WQL_Win32_PhysicalMemory  *****"

                // This region and the next two sit inside the non-null branch of the
                // computer-system check. Memory, slot and chassis data are therefore collected
                // only when that query returned a list. The indexer here expects the
                // physical-memory query's key to be present in the map.
                ArrayList dataList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory];

                UInt64 totalPhysicalMemoryTotal = 0;
                String capacityStr = "";
                UInt64 capacity = 0;
                int slotsUsed = 0;
                // Each module gives one Memory row. Capacities are summed in bytes for
                // TotalPhysicalMemory, and the record count becomes PopulatedMemory_Slots.
                // Example: two records of 8589934592 sum to 17179869184, and slotsUsed is 2.
                if (dataList != null && dataList.Count > 0) {
                    List<Dictionary<string, string>> ramTable = new List<Dictionary<string, string>>();
                    index = 0;
                    foreach (Dictionary<string, string> o in dataList) {
                        index++;
                        try {
                            Dictionary<string, string> ramDict = new Dictionary<string, string>();
                            CimHelper.AddDataValue(ramDict, "Location", o["DeviceLocator"]);
                            CimHelper.AddDataValue(ramDict, "PartNumber", o["PartNumber"]);
                            CimHelper.AddDataValue(ramDict, "SerialNumber", o["SerialNumber"]);
                            CimHelper.AddDataValue(ramDict, "Type", GetMemoryType(o["MemoryType"]));
                            CimHelper.AddDataValue(ramDict, "Manufacturer", o["Manufacturer"]);
                            // An empty speed is replaced with null, so AddDataValue receives null
                            // rather than an empty string.
                            String strSpeed = o["Speed"];
                            if(string.IsNullOrEmpty(strSpeed))
                            {
                                strSpeed = null;
                            }
                            CimHelper.AddDataValue(ramDict, "Speed", strSpeed);
                            ramTable.Add(ramDict);
                        } catch (Exception e) {
                            if (logger.IsErrorEnabled) {
                                logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory record ({0}) Exception {1}", index, e.ToString());
                            }
                        }
                        // Capacity is read outside the record's try, so it still counts toward the
                        // total when building the row failed. Empty or unparsable values add
                        // nothing to the sum.
                        capacityStr = o["Capacity"];

                        if (!string.IsNullOrEmpty(capacityStr) && UInt64.TryParse(capacityStr, out capacity)) {
                            totalPhysicalMemoryTotal += capacity;
                        }
                    }//each record

                    // The Memory table is added at once, unlike ComputerSystem, so it comes before
                    // every table built after this point.
                    CimHelper.AddCimDataTable(tCims, "Memory", RAMKeys.FIELDS, RAMKeys.KEYS, ramTable.ToArray());
                    slotsUsed = dataList.Count;
                }

                try
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Checking memory with p invoke.");
                    }
					// A failure in the P/Invoke call is logged and the WMI sum is kept. Example:
					// if no capacity parsed, the WMI sum is 0, so the API total replaces it.
					PinvokeGlobalMemStatEx statex = new PinvokeGlobalMemStatEx();
					PinvokeGlobalMemStatEx.MEMORYSTATUSEX ullMem = statex.GetMemDetails();
                    // The API total is compared with the WMI sum, both in bytes. The larger of
                    // the two is reported, so neither source can lower the value.
                    UInt64 ullTotalPhysicalMemory = ullMem.ullTotalPhys;

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("TotalPhysicalMemory: {0}", ullTotalPhysicalMemory.ToString("g"));
                    }

                    if (ullTotalPhysicalMemory > totalPhysicalMemoryTotal)
                    {
                        totalPhysicalMemoryTotal = ullTotalPhysicalMemory;
						if (logger.IsDebugEnabled) {
							logger.DebugFormat("Overriding value from WMI.");
						}
                    }
                    else if (logger.IsDebugEnabled) {
						logger.DebugFormat("WMI value is higher.");
						}
                }
                catch (Exception e)
                {
					if (logger.IsErrorEnabled) {
						logger.ErrorFormat("Error: {0}", e.ToString());
					}
                }

                if (logger.IsDebugEnabled) {
                    logger.Debug("TotalPhysicalMemory:" + totalPhysicalMemoryTotal.ToString("g"));
                }
                // The g format on an unsigned integer writes plain digits, for example
                // 17179869184, with no separators.
                CimHelper.AddDataValue(computerSystem, "TotalPhysicalMemory", totalPhysicalMemoryTotal.ToString("g"));
                CimHelper.AddDataValue(computerSystem, "PopulatedMemory_Slots", slotsUsed.ToString("g"));

                if (logger.IsDebugEnabled) {
                    logger.Debug("PopulatedMemory_Slots:" + slotsUsed.ToString("g"));
                }
                #endregion
                #region "****  WQL_Win32_PhysicalMemoryArray  *****"
                ArrayList memoryArrayList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemoryArray];

                uint maxSlots = 0;
                string strMaxSlots;
                // Only the first array record is read, because both paths break after one pass. An
                // empty MemoryDevices leaves maxSlots at 0, and a failed TryParse sets it to 0, so
                // TotalMemory_Slots is 0 in both cases and also when the list is empty.
                foreach (Dictionary<string, string> o in memoryArrayList) {
                        strMaxSlots = o["MemoryDevices"];
                        if (string.IsNullOrEmpty(strMaxSlots) || !uint.TryParse(strMaxSlots, out maxSlots)) {
                            break;
                        }

                        break;
                }
                CimHelper.AddDataValue(computerSystem, "TotalMemory_Slots", maxSlots.ToString("g"));
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("TotalMemory_Slots:{0}", maxSlots.ToString("g"));
                }
            #endregion
                #region "****  WQL_Win32_SystemEnclosure  *****"
                ArrayList systemEnclosureList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_SystemEnclosure];
                if (systemEnclosureList != null && systemEnclosureList.Count > 0) {
                    // With several enclosure records, ChassisType is written once per record.
                    // GetChassisName turns the code string into a name and gives Unknown for
                    // anything outside its table.
                    foreach (Dictionary<string, string> o in systemEnclosureList) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_SystemEnclosure({0})", systemEnclosureList.Count);
                        }
                        CimHelper.AddDataValue(computerSystem, "ChassisType", GetChassisName(o["ChassisTypes"]));
                    }
                }
                #endregion
                    } else {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem: No record for computer system");
                        }
                        // No table has been added yet at this point, so returning here leaves
                        // tCims empty. InitialCheck and DoFullScan still package it.
                        return false;
                    }
                }
                #endregion
                #region "****  WQL_Win32_ComputerSystemProduct  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct)) {
                    ArrayList computerSystemProductList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct];
                    if (computerSystemProductList != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystemProduct({0})", computerSystemProductList.Count);
                        }
                        index = 0;
                        // The serial number and UUID come from the product class. The UUID goes
                        // through CimHelper.reorderVMwareUUID only when it is non-empty, so an
                        // empty UUID adds no field.
                        foreach (Dictionary<string, string> o in computerSystemProductList) {
                            try {
                                index++;
                                CimHelper.AddDataValue(computerSystem, "SerialNumber", o["IdentifyingNumber"]);
                                if (!string.IsNullOrEmpty(o["UUID"])) {
                                    CimHelper.AddDataValue(computerSystem, "UUID", CimHelper.reorderVMwareUUID(o["UUID"]));
                                }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystemProduct record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    }
                }
                #endregion
				#region "****  WQL_Win32_OperatingSystem_FULL *****"
				// The FULL variant also adds architecture, SKU and suite mask. When both
				// operating-system queries are present, both sections write the same keys into
				// operatingSystem, and the plain one runs second.
				if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL)) {
				            ArrayList operatingSystemList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL];
                            if (operatingSystemList != null) {
                    index = 0;
                                if (logger.IsDebugEnabled) {
                        logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem_FULL({0})", operatingSystemList.Count);
						}
                    foreach (Dictionary<string, string> o in operatingSystemList) {
                        index++;
                        try {
                            string strOSCaption = FormateOSName(o["Caption"]);
                            String strInstallDate = o["InstallDate"];
                            String formattedInstallDate = null;
                            // A malformed install date only sets that field to null. The inner
                            // catch keeps the rest of the record.
                            if (!string.IsNullOrEmpty(strInstallDate)) {
                                try {
                                    formattedInstallDate = FormatTimeString(strInstallDate);
                                } catch {
                                    formattedInstallDate = null;
                                }
                            }
                            CimHelper.AddDataValue(operatingSystem, "InstallDate", formattedInstallDate);
                            UTCTimeStr = o["LocalDateTime"];
                            string strArch = o["OSArchitecture"];
                            // When WMI gives no OSArchitecture, the value falls back to
                            // Utility.Is64BitWindows and is written as 64-bit or 32-bit.
                            if (string.IsNullOrEmpty(strArch)) {
                                strArch = Utility.Is64BitWindows() ? "64-bit" : "32-bit";
                            }
                            CimHelper.AddDataValue(operatingSystem, "OSArchitecture", strArch);
							CimHelper.AddDataValue(operatingSystem, "ReportedOS", strOSCaption);
                            CimHelper.AddDataValue(operatingSystem, "CSDVersion", o["CSDVersion"]);
                            CimHelper.AddDataValue(operatingSystem, "ServicePackMajor", o["ServicePackMajorVersion"]);
                            CimHelper.AddDataValue(operatingSystem, "ServicePackMinor", o["ServicePackMinorVersion"]);
                            CimHelper.AddDataValue(operatingSystem, "SerialNumber", o["SerialNumber"]);
                            CimHelper.AddDataValue(operatingSystem, "Version", o["Version"]);
                            CimHelper.AddDataValue(operatingSystem, "OSType", o["OSType"]);
							CimHelper.AddDataValue(operatingSystem, "OperatingSystemSKU", o["OperatingSystemSKU"]);
                            CimHelper.AddDataValue(operatingSystem, "OSProductSuite", o["OSProductSuite"]);
                            CimHelper.AddDataValue(operatingSystem, "OtherTypeDescription", o["OtherTypeDescription"]);
                            CimHelper.AddDataValue(operatingSystem, "SuiteMask", o["SuiteMask"]);
                            CimHelper.AddDataValue(operatingSystem, "Publisher", o["Manufacturer"]);
                        } catch (Exception e) {
                            if (logger.IsErrorEnabled) {
                                logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem_FULL record({0}), Exception {1}", index, e.ToString());
                            }
                        }
            }//list
                            }//null           
                }
                #endregion
                #region "****  WQL_Win32_OperatingSystem  *****"
                	// Uses the same mapping as the FULL section, without architecture, SKU and
                	// suite mask. It also sets UTCTimeStr for the uptime calculation below.
                	if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem)) {
                    ArrayList operatingSystemList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem];
	                if (operatingSystemList != null) {
                    index = 0;
                        if (logger.IsDebugEnabled) {
                        logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem({0})", operatingSystemList.Count);
                    }
                    foreach (Dictionary<string, string> o in operatingSystemList) {
                        index++;
                        try {
                            string strOSCaption = FormateOSName(o["Caption"]);
                            String strInstallDate = o["InstallDate"];
                            String formattedInstallDate = null;
                            if (!string.IsNullOrEmpty(strInstallDate)) {
                                try {
                                    formattedInstallDate = FormatTimeString(strInstallDate);
                                } catch {
                                    formattedInstallDate = null;
                                }
                            }
                            CimHelper.AddDataValue(operatingSystem, "InstallDate", formattedInstallDate);
                            UTCTimeStr = o["LocalDateTime"];
                            CimHelper.AddDataValue(operatingSystem, "ReportedOS", strOSCaption);
                            CimHelper.AddDataValue(operatingSystem, "CSDVersion", o["CSDVersion"]);
                            CimHelper.AddDataValue(operatingSystem, "ServicePackMajor", o["ServicePackMajorVersion"]);
                            CimHelper.AddDataValue(operatingSystem, "ServicePackMinor", o["ServicePackMinorVersion"]);
                            CimHelper.AddDataValue(operatingSystem, "SerialNumber", o["SerialNumber"]);
                            CimHelper.AddDataValue(operatingSystem, "Version", o["Version"]);
                            CimHelper.AddDataValue(operatingSystem, "OSType", o["OSType"]);
                            CimHelper.AddDataValue(operatingSystem, "OSProductSuite", o["OSProductSuite"]);
                            CimHelper.AddDataValue(operatingSystem, "OtherTypeDescription", o["OtherTypeDescription"]);
                            CimHelper.AddDataValue(operatingSystem, "Publisher", o["Manufacturer"]);
                        } catch (Exception e) {
                            if (logger.IsErrorEnabled) {
                                logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem record({0}), Exception {1}", index, e.ToString());
                            }
	                }
	            }//list
                    }
                }
                #endregion
                #region "****  WQL_Win32_PerfRawData_PerfOS_System  *****"
          if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System)) {
              ArrayList perfOSSystemList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System];
              if (perfOSSystemList != null) {
                  index = 0;

                  if (logger.IsDebugEnabled) {
                      logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System({0})", perfOSSystemList.Count);
                  }
                  foreach (Dictionary<string, string> o in perfOSSystemList) {
                      index++;
                      try {
                          String TimestampStr = o["Timestamp_Object"];
                          String FrequencyStr = o["Frequency_Object"];
                          String TimeSystemUpStr = o["SystemUpTime"];
                          if (!string.IsNullOrEmpty(UTCTimeStr) && IsAsciiOnly(TimestampStr) && IsAsciiOnly(FrequencyStr) && IsAsciiOnly(TimeSystemUpStr)) {
                              double tsTimesystemup;
                              double TimestampValue = Convert.ToDouble(TimestampStr);
                              double FrequencyValue = Convert.ToDouble(FrequencyStr);
                              double TimeSystemUpValue = Convert.ToDouble(TimeSystemUpStr);
                              TimeSpan timeSpan;
                              // The gap between the Timestamp and SystemUpTime counters, divided
                              // by ticks per second, gives seconds of uptime. Example: 5000000000,
                              // 1400000000 and frequency 10000000 give 360, so the boot time is
                              // six minutes before LocalDateTime. The int cast truncates while f0
                              // rounds, so 360.7 yields a 360-second span but TimeSystemUp 361.
                              tsTimesystemup = (TimestampValue - TimeSystemUpValue) / FrequencyValue;
                              timeSpan = new TimeSpan(0, 0, (int)tsTimesystemup);

                              DateTime currentTime = ConvertTime(UTCTimeStr);
                              DateTime LastBootTime = currentTime.Subtract(timeSpan);

                              // Milliseconds are written as .000 because the boot time is built
                              // from whole seconds only.
                              lastBootUpTimeStr = String.Format("{0:d4}-{1:d2}-{2:d2} {3:d2}:{4:d2}:{5:d2}.000", LastBootTime.Year, LastBootTime.Month, LastBootTime.Day, LastBootTime.Hour, LastBootTime.Minute, LastBootTime.Second);
                              string TimeSystemUpSeconds = String.Format("{0:f0}", tsTimesystemup);
                              CimHelper.AddDataValue(operatingSystem, "LastBootUpTime", lastBootUpTimeStr);
                              CimHelper.AddDataValue(operatingSystem, "TimeSystemUp", TimeSystemUpSeconds);
                          }
                      } catch (Exception e) {
                          if (logger.IsErrorEnabled) {
                              logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PerfRawData_PerfOS_System record({0}), Exception {1}", index, e.ToString());
                          }
                      }
                  }
              }
          }

                #endregion
                #region "****  REG_LicenseInfo  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_LicenseInfo)) {
                    ArrayList licenseList = wmiResults[NALADWmiProbe.WMI_QUERIES.REG_LicenseInfo];
                if (licenseList != null) {
                    index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.REG_LicenseInfo({0})", licenseList.Count);
                        }
                        string licenseType = string.Empty;
                        string partialKey = string.Empty;

                        // Without the SoftwareLicensingProduct query, the type is read from a
                        // license text file. With it, Description and PartialProductKey are used
                        // only when exactly one row came back; zero or several rows leave both
                        // strings empty.
                        if (!wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_SoftwareLicensingProduct)) {
                            licenseType = ProcessLicenseType();
                        } else {
                            var list = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_SoftwareLicensingProduct];
                            if (list.Count == 1) {
                                var dict = (Dictionary<string, string>)list[0];
                                licenseType = LicenseUtil.GetLicenseType(dict["Description"]);
                                partialKey = dict["PartialProductKey"];
                            }
                        }

                    foreach (Dictionary<string, string> o in licenseList) {
                        index++;
                        try {
                                string DigitalProductId = o["DigitalProductId"];
                                string LicenseKeyType = string.Empty;
                                // For a volume key, the raw product id is replaced by the key type
                                // name, with " - Partial Key: " and the partial key appended when
                                // one is known.
                                if (LicenseUtil.IsVolumeLicenseKey(DigitalProductId, out LicenseKeyType)) {
                                    DigitalProductId = LicenseKeyType;
                                    if (!string.IsNullOrEmpty(partialKey)) {
                                        DigitalProductId = DigitalProductId + " - Partial Key: " + partialKey;
                                    }
                                }
                                CimHelper.AddDataValue(operatingSystem, "LicenseKey", DigitalProductId);
                                CimHelper.AddDataValue(operatingSystem, "LicenseType", licenseType);
                                // The registry install date is a fallback. It is used only when
                                // the operating-system sections gave none and the value parses as
                                // a positive int of Unix seconds. It is then formatted as
                                // yyyy-MM-dd HH:mm:ss.fff.
                                if (string.IsNullOrEmpty(operatingSystem["InstallDate"]) && !string.IsNullOrEmpty(o["InstallDate"])) {
                                int installDateSeconds = 0;
                                if (int.TryParse(o["InstallDate"], out installDateSeconds) && installDateSeconds > 0) {
                                    DateTime installTime = Utility.UnixTimeToDateTime(installDateSeconds);
                                    CimHelper.AddDataValue(operatingSystem, "InstallDate", FormatTimeString(installTime));
                                    }
                               }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.REG_LicenseInfo record({0}), Exception {1}", index, e.ToString());
                                }
                                CimHelper.AddDataValue(operatingSystem, "LicenseKey", null);
                                CimHelper.AddDataValue(operatingSystem, "LicenseType", null);
                            }
                        }//list
                    }
                }
                #endregion
                #region "****  Win32_NetworkAdapter  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter)) {
                    ArrayList networkAdapterList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter];
                    if (networkAdapterList != null) {
                        networkAdapter.Clear();
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter({0})", networkAdapterList.Count);
                        }
                        index = 0;
                        foreach (Dictionary<string, string> o in networkAdapterList) {
                        index++;
                        try {
                                // Adapters without a description or MAC are skipped. MACs are
                                // lowercased here and in the configuration rows, so both tables
                                // carry the same form.
                                if (!string.IsNullOrEmpty(o["Description"]) && !string.IsNullOrEmpty(o["MACAddress"])) {
                                Dictionary<string, string> networkAdapterDictionary = new Dictionary<string, string>();
                                CimHelper.AddDataValue(networkAdapterDictionary, "AdapterID", o["DeviceID"]);
                                CimHelper.AddDataValue(networkAdapterDictionary, "MACAddress", o["MACAddress"].ToLower());
                                CimHelper.AddDataValue(networkAdapterDictionary, "Description", o["Description"]);

                                networkAdapter.Add(networkAdapterDictionary);
                                }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    } else {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter: No record for network adapter");
                        }
                        // A null adapter list ends the conversion with false. Tables added by
                        // earlier sections stay in tCims, but ComputerSystem, OperatingSystem and
                        // both network tables are never added.
                        return false;
                    }
                }
                #endregion
                #region "****  WQL_Win32_NetworkAdapterConfiguration  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration)) {
                    ArrayList networkAdapterList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration];
                    if (networkAdapterList != null) {
                        networkAdapterConfig.Clear();
                        
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration({0})", networkAdapterList.Count);
                        }
                        index = 0;
                        foreach (Dictionary<string, string> o in networkAdapterList) {
                            index++;
                            try {
                                if (!string.IsNullOrEmpty(o["MACAddress"]) && !string.IsNullOrEmpty(o["Description"])) {

                                    // Produces one row per IPv4 address, because FilterIPv6 drops
                                    // entries containing a colon. If every address is IPv6, the
                                    // filtered string is empty and Split yields one empty entry,
                                    // so a single row with an empty IPAddresses value is still
                                    // added.
                                    if (!string.IsNullOrEmpty(o["IPAddress"])) {
                                        string listIP = FilterIPv6(o["IPAddress"]);
                                        foreach (string ip in listIP.Split(',')) {
                                            Dictionary<string, string> networkAdapterDictionary = new Dictionary<string, string>();
                                            CimHelper.AddDataValue(networkAdapterDictionary, "Description", o["Description"]);
                                            CimHelper.AddDataValue(networkAdapterDictionary, "IPAddresses", ip);
                                            CimHelper.AddDataValue(networkAdapterDictionary, "Gateway", o["DefaultIPGateway"]);
                                            CimHelper.AddDataValue(networkAdapterDictionary, "DNSServer", o["DNSServerSearchOrder"]);
                                            CimHelper.AddDataValue(networkAdapterDictionary, "DHCPServer", o["DHCPServer"]);
                                            CimHelper.AddDataValue(networkAdapterDictionary, "AdapterType", null);

                                            // HostName is set only when a reverse lookup of this
                                            // address returns a name whose forward lookup includes
                                            // the same address. The lookups run separately for
                                            // each row.
                                            string hostName = ResolveIPs(ip);
                                            if (!string.IsNullOrEmpty(hostName)) {
                                                CimHelper.AddDataValue(networkAdapterDictionary, "HostName", hostName);
                                            }
                                            CimHelper.AddDataValue(networkAdapterDictionary, "MACAddress", o["MACAddress"].ToLower());
                                            networkAdapterConfig.Add(networkAdapterDictionary);
                                        }
                                    } else {
                                        // Adapters with no IP list still get one row, without
                                        // IPAddresses or HostName.
                                        Dictionary<string, string> networkAdapterDictionary = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(networkAdapterDictionary, "Description", o["Description"]);
                                        CimHelper.AddDataValue(networkAdapterDictionary, "MACAddress", o["MACAddress"].ToLower());
                                        CimHelper.AddDataValue(networkAdapterDictionary, "Gateway", o["DefaultIPGateway"]);
                                        CimHelper.AddDataValue(networkAdapterDictionary, "DNSServer", o["DNSServerSearchOrder"]);
                                        CimHelper.AddDataValue(networkAdapterDictionary, "DHCPServer", o["DHCPServer"]);
                                        CimHelper.AddDataValue(networkAdapterDictionary, "AdapterType", null);
                                        networkAdapterConfig.Add(networkAdapterDictionary);
                                    }
                                }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    } else {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration: No record for network configuration");
                        }
                        return false;
                    }
                }
                #endregion
                #region "****  WQL_Win32_BaseBoard  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard)) {
                    ArrayList motherBoardList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard];
                    if (motherBoardList != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_BaseBoard({0})", motherBoardList.Count);
                        }
                        List<Dictionary<string, string>> motherboardTable = new List<Dictionary<string, string>>();
                        index = 0;
                        foreach (Dictionary<string, string> o in motherBoardList) {
                            index++;
                            try {
                                Dictionary<string, string> motherboardRecord = new Dictionary<string, string>();
                                CimHelper.AddDataValue(motherboardRecord, "Manufacturer", o["Manufacturer"]);
                                CimHelper.AddDataValue(motherboardRecord, "Product", o["Product"]);
                                CimHelper.AddDataValue(motherboardRecord, "Version", o["Version"]);
                                CimHelper.AddDataValue(motherboardRecord, "SerialNumber", o["SerialNumber"]);

                                motherboardTable.Add(motherboardRecord);

                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_BaseBoard record {0}, Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        
                        // Board, processor, logical-disk and mapped-drive tables are each added as
                        // soon as their section ends. They are added even when every record
                        // failed, with an empty array.
                        CimHelper.AddCimDataTable(tCims, "Motherboard", MotherboardKeys.FIELDS, MotherboardKeys.KEYS, motherboardTable.ToArray());
                    }
                }
                #endregion
                #region "****  WQL_Win32_Processor  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Processor)) {
                    ArrayList processorList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Processor];
                    if (processorList != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Processor({0})", processorList.Count);
                        }
                        List<Dictionary<string, string>> processorTable = new List<Dictionary<string, string>>();
                        index = 0;
                        foreach (Dictionary<string, string> o in processorList) {
                            index++;
                            try {
                                string processorID = null;
                            // Appending the socket name gives two processors with equal
                            // ProcessorId but different sockets different ProcessorID values.
                            if (!string.IsNullOrEmpty(o["SocketDesignation"])) {
                                    processorID = o["ProcessorId"] + "-" + o["SocketDesignation"];
                                } else {
                                    processorID = o["ProcessorId"];
                                }
                                Dictionary<string, string> processorRecord = new Dictionary<string, string>();
                                CimHelper.AddDataValue(processorRecord, "CPUID", o["DeviceID"]);
                                // RoundNumber turns the clock speed into a multiple of 10. A
                                // non-numeric speed throws, and this record's catch drops the
                                // processor row.
                                CimHelper.AddDataValue(processorRecord, "MaxClockSpeed", RoundNumber(o["MaxClockSpeed"], 10));
                                CimHelper.AddDataValue(processorRecord, "Description", string.IsNullOrEmpty(o["Description"]) ? "Other" : o["Description"]);
                                CimHelper.AddDataValue(processorRecord, "Name", o["Name"]);
                                CimHelper.AddDataValue(processorRecord, "ProcessorID", processorID);
                                CimHelper.AddDataValue(processorRecord, "ProcessorType", o["ProcessorType"]);
                                CimHelper.AddDataValue(processorRecord, "Architecture", o["Architecture"]);

                                processorTable.Add(processorRecord);

                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Processor record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        
                        CimHelper.AddCimDataTable(tCims, "Processor", ProcessorKeys.FIELDS, ProcessorKeys.KEYS, processorTable.ToArray());
                    }
                }
                #endregion

                #region "****  WQL_Win32_LogicalDisk  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk)) {
                    ArrayList logicalDiskList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk];
                    if (logicalDiskList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_LogicalDisk({0})", logicalDiskList.Count);
                        }
                        List<Dictionary<string, string>> logicalDeviceTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in logicalDiskList) {
                            index++;
                            try {
                                Dictionary<string, string> logicalDevice = new Dictionary<string, string>();
                                CimHelper.AddDataValue(logicalDevice, "VolumeName", o["DeviceID"]);
                                // Missing sizes become 0, so MaxCapacity is never empty. The WMI
                                // DeviceID, which is the drive letter, is stored as VolumeName.
                                CimHelper.AddDataValue(logicalDevice, "MaxCapacity", string.IsNullOrEmpty(o["Size"]) ? "0" : o["Size"]);
                                CimHelper.AddDataValue(logicalDevice, "ProviderName", o["ProviderName"]);
                                CimHelper.AddDataValue(logicalDevice, "DriveType", o["DriveType"]);

                                logicalDeviceTable.Add(logicalDevice);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_LogicalDisk record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "LogicalDevice", LogicalDeviceKeys.FIELDS, LogicalDeviceKeys.KEYS, logicalDeviceTable.ToArray());
                    }
                }
                #endregion

                #region "****  WQL_Win32_NetWorkConnection  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection)) {
                    ArrayList networkConnectionList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection];
                    if (networkConnectionList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetWorkConnection({0})", networkConnectionList.Count);
                        }
                        List<Dictionary<string, string>> mappedDriveTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in networkConnectionList) {
                            index++;
                            try {
                                // Only connections mapped to a local name become MappedDrive rows;
                                // the others are skipped silently.
                                if (!string.IsNullOrEmpty(o["LocalName"])) {
                                    Dictionary<string, string> mappedDrive = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(mappedDrive, "DriveName", o["LocalName"]);
                                    CimHelper.AddDataValue(mappedDrive, "RemotePath", o["RemotePath"]);
                                    mappedDriveTable.Add(mappedDrive);
                                }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetWorkConnection record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "MappedDrive", MappedDriveKeys.FIELDS, MappedDriveKeys.KEYS, mappedDriveTable.ToArray());
                    }
                }
                #endregion

                // Shared by the disk, CD-ROM and physical-media sections. It is added as one table
                // only after all three have run, because the physical-media pass edits rows
                // already in it.
                List<Dictionary<string, string>> mediaAccessDeviceTable = new List<Dictionary<string, string>>();

                #region "****  WQL_Win32_DiskDrive  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive)) {
                    ArrayList diskDriveList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive];
                    if (diskDriveList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_DiskDrive({0})", diskDriveList.Count);
                        }
                        foreach (Dictionary<string, string> o in diskDriveList) {
                            index++;
                            try {
                                Dictionary<string, string> mediaAccessDevice = new Dictionary<string, string>();
                                CimHelper.AddDataValue(mediaAccessDevice, "UniqueID", o["DeviceID"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "Capabilities", o["Capabilities"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "Capacity", string.IsNullOrEmpty(o["Size"]) ? "0" : o["Size"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "ModelNumber", o["Model"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "MediaType", o["MediaType"]);

                                mediaAccessDeviceTable.Add(mediaAccessDevice);

                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_DiskDrive record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    }
                }
                #endregion

                #region "****  WQL_Win32_CDROMDrive  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive)) {
                    ArrayList cdromDriveList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive];
                    if (cdromDriveList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_CDROMDrive({0})", cdromDriveList.Count);
                        }
                        foreach (Dictionary<string, string> o in cdromDriveList) {
                            index++;
                            try {
                                Dictionary<string, string> mediaAccessDevice = new Dictionary<string, string>();
                                CimHelper.AddDataValue(mediaAccessDevice, "UniqueID", o["DeviceID"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "Capabilities", o["Capabilities"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "Capacity", string.IsNullOrEmpty(o["Size"]) ? "0" : o["Size"]);
                                CimHelper.AddDataValue(mediaAccessDevice, "MediaType", o["MediaType"]);

                                mediaAccessDeviceTable.Add(mediaAccessDevice);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_CDROMDrive record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    }
                } 
                #endregion


                #region "****  WQL_Win32_PhysicalMedia  *****"
                // Physical media are matched to device rows where Tag equals UniqueID. Only the
                // first match is examined, and a serial is added only when that row has none.
                // Records without a Tag or serial are skipped.
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia)) {
                    ArrayList physicalMediaList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia];
                    if (physicalMediaList != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMedia({0})", physicalMediaList.Count);
                        }
                        foreach (Dictionary<string, string> o in physicalMediaList) {
                            try {
                                String strUniqueID = o["Tag"];
                            if (string.IsNullOrEmpty(strUniqueID) || string.IsNullOrEmpty(o["SerialNumber"])) continue;
                            //find the MediaAccessDevice in mediaAccessDeviceTable
                            for (int iCurSize = 0; iCurSize < mediaAccessDeviceTable.Count; iCurSize++) {
                                Dictionary<string, string> dictRecord = mediaAccessDeviceTable[iCurSize];
                                String strCurUniqueID = CimHelper.FindDataValue(dictRecord, "UniqueID");
                                if (strCurUniqueID.Equals(strUniqueID)) {
                                    String strCurSerialNum = CimHelper.FindDataValue(dictRecord, "SerialNumber");
                                    if (!string.IsNullOrEmpty(strCurSerialNum)) break; //already has a serial number
                                        //Not found the serial number from Win32_DiskDrive, use Win32_PhysicalMedia
                                        CimHelper.AddDataValue(dictRecord, "SerialNumber", o["SerialNumber"]);
                                        break;
                                    }
                            }//each record in mediaAccessDeviceTable
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("{0} PrepareData, WMI_QUERIES.WQL_Win32_PhysicalMedia, Exception: {0}", e.ToString());
                                }
                            }
                    }//foreach
                    }
                }
                #endregion
                CimHelper.AddCimDataTable(tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, mediaAccessDeviceTable.ToArray());

                #region "****  WQL_Win32_Share  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Share)) {
                    ArrayList shareList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Share];
                    if (shareList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Share({0})", shareList.Count);
                        }
                        List<Dictionary<string, string>> folderForShareTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in shareList) {
                            index++;
                            try {
                                Dictionary<string, string> folderForShare = new Dictionary<string, string>();
                                CimHelper.AddDataValue(folderForShare, "ShareName", o["Name"]);
                                CimHelper.AddDataValue(folderForShare, "Path", o["Path"]);
                                folderForShareTable.Add(folderForShare);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Share record({0}), Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "FolderForShare", FolderForShareKeys.FIELDS, FolderForShareKeys.KEYS, folderForShareTable.ToArray());
                    }
                }
                #endregion
                #region "****  WQL_Win32_VideoController  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_VideoController)) {
                    ArrayList videoControllerList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_VideoController];
                    if (videoControllerList != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_VideoController({0})", videoControllerList.Count);
                        }
                        List<Dictionary<string, string>> videoControllerTable = new List<Dictionary<string, string>>();
                        index = 0;
                        foreach (Dictionary<string, string> o in videoControllerList) {
                            index++;
                            try {
                                // Controllers whose names contain Mirror Driver or video hook
                                // driver are excluded by a case-sensitive Contains, as are
                                // controllers without a description. An empty AdapterRAM becomes
                                // 0.
                                if (!string.IsNullOrEmpty(o["Name"]) && !o["Name"].Contains("Mirror Driver") && !o["Name"].Contains("video hook driver")
                                && !string.IsNullOrEmpty(o["Description"])) {
                                    Dictionary<string, string> videoControllerRecord = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(videoControllerRecord, "VideoControllerID", o["DeviceID"]);
                                    CimHelper.AddDataValue(videoControllerRecord, "AdapterRAM", string.IsNullOrEmpty(o["AdapterRAM"]) ? "0" : o["AdapterRAM"]);
                                    CimHelper.AddDataValue(videoControllerRecord, "Name", o["Name"]);
                                    CimHelper.AddDataValue(videoControllerRecord, "Description", o["Description"]);
                                    videoControllerTable.Add(videoControllerRecord);
                                }

                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_VideoController record ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        
                        CimHelper.AddCimDataTable(tCims, "VideoController", VideoControllerKeys.FIELDS, VideoControllerKeys.KEYS, videoControllerTable.ToArray());
                    }
                }
                #endregion
                #region "****  REG_Uninstall  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_Uninstall)) {
                    ArrayList applicationList = wmiResults[NALADWmiProbe.WMI_QUERIES.REG_Uninstall];
                    if (applicationList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.REG_Uninstall({0})", applicationList.Count);
                        }
                        List<Dictionary<string, string>> applicationTable = new List<Dictionary<string, string>>();
                        List<string> existingApps = new List<string>();
                        // MergeLicenseInfo first reduces applicationList in place to one record
                        // per DisplayName and pads the license fields. That way the ProductId,
                        // LicenseKey and LicenseType lookups below find their keys.
                        MergeLicenseInfo(applicationList);
                        foreach (Dictionary<string, string> o in applicationList) {
                            index++;
                            try {
                                // The filter repeats the one in the clean-up, because the clean-up
                                // leaves the list untouched when no record qualifies.
                                if (!string.IsNullOrEmpty(o["DisplayName"]) &&
                                string.IsNullOrEmpty(o["ParentDisplayName"]) &&
                                IsNotHotFix(o["DisplayName"])) {
                                Dictionary<string, string> application = new Dictionary<string, string>();
                                // appEntry joins every reported field as
                                // (name)\(publisher)\(version)\(id)\(key)\(type)\(date). A record
                                // whose string matches an earlier one is dropped, so exact
                                // duplicates appear once while records differing in any field are
                                // kept. Commas in DisplayName become spaces before trimming.
                                string appEntry = "(";
                                string shortDisplayName = o["DisplayName"].Replace(',', ' ').Trim();
                                CimHelper.AddDataValue(application, "DisplayName", shortDisplayName);
                                appEntry += shortDisplayName + ")\\(";
                                CimHelper.AddDataValue(application, "Publisher", o["Publisher"]);
                                appEntry += o["Publisher"] + ")\\(";
                                CimHelper.AddDataValue(application, "Version", o["DisplayVersion"]);
                                appEntry += o["DisplayVersion"] + ")\\(";
                                CimHelper.AddDataValue(application, "ProductId", o["ProductId"]);
                                appEntry += o["ProductId"] + ")\\(";
                                // The table stores the key after
                                // LicenseUtil.CheckVolumeLicenseKey, while appEntry uses the raw
                                // key. Two records that differ only in raw key therefore stay
                                // separate.
                                CimHelper.AddDataValue(application, "LicenseKey", LicenseUtil.CheckVolumeLicenseKey(o["LicenseKey"]));
                                appEntry += o["LicenseKey"] + ")\\(";
                                CimHelper.AddDataValue(application, "LicenseType", o["LicenseType"]);
                                appEntry += o["LicenseType"] + ")\\(";
                                string installDate = null;
                                    // Only an eight-digit yyyyMMdd value is converted, giving
                                    // yyyy-MM-dd 00:00:00.000. Anything else leaves
                                    // InstallationDate null.
                                    if (KeyExists(o, "InstallDate") && Regex.IsMatch(o["InstallDate"], "^[0-9]{8}$")) {
                                    installDate = FormatTimeString(o["InstallDate"]);
                                }
                                CimHelper.AddDataValue(application, "InstallationDate", installDate);
                                    appEntry += installDate + ")";
                                    if (!existingApps.Contains(appEntry)) {
                                        applicationTable.Add(application);
                                        existingApps.Add(appEntry);
                                    }
                                }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.REG_Uninstall record ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "Application", ApplicationKeys.FIELDS, ApplicationKeys.KEYS, applicationTable.ToArray());
                    }
                }
                #endregion
                #region "****  WQL_Win32_PageFile  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PageFile)) {
                    ArrayList pageFileList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PageFile];
                    if (pageFileList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PageFile({0})", pageFileList.Count);
                        }
                        List<Dictionary<string, string>> pageFileTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in pageFileList) {
                            index++;
                            try {
                                Dictionary<string, string> pageFile = new Dictionary<string, string>();
                                CimHelper.AddDataValue(pageFile, "FileName", o["Name"]);
                                // An empty FileSize is passed as null, the same as memory speed.
                                string fileSize = o["FileSize"];
                                if (string.IsNullOrEmpty(fileSize)) {
                                    fileSize = null;
                                }
                                CimHelper.AddDataValue(pageFile, "FileSize", fileSize);
                                pageFileTable.Add(pageFile);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PageFile record ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "PageFile", PageFileKeys.FIELDS, PageFileKeys.KEYS, pageFileTable.ToArray());
                    }
                }
                #endregion
                #region "****  WQL_Win32_Service  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Service)) {
                    ArrayList serviceList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Service];
                    if (serviceList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Service({0})", serviceList.Count);
                        }
                        List<Dictionary<string, string>> serviceTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in serviceList) {
                            index++;
                            try {
                                string serviceName = o["Name"];
                                string caption = o["Caption"];
                                // Services need both Name and Caption. The service path is reduced
                                // by GetExeName to the quoted executable name.
                                if (!string.IsNullOrEmpty(serviceName) && !string.IsNullOrEmpty(caption)) {
                                Dictionary<string, string> service = new Dictionary<string, string>();
                                CimHelper.AddDataValue(service, "ServiceName", serviceName);
                                CimHelper.AddDataValue(service, "ExecutableName", GetExeName(o["PathName"]));
                                CimHelper.AddDataValue(service, "StartupType", o["StartMode"]);
                                CimHelper.AddDataValue(service, "UserAccount", o["StartName"]);
                                CimHelper.AddDataValue(service, "Caption", caption);
                                serviceTable.Add(service);
                            }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Service record ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "CIMService", ServiceKeys.FIELDS, ServiceKeys.KEYS, serviceTable.ToArray());
                    }
                }
                #endregion
                #region "****  Win32_USBController  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_USBController)) {
                    ArrayList usbControllerList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_USBController];
                    if (usbControllerList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_USBController({0})", usbControllerList.Count);
                        }
                        List<Dictionary<string, string>> USBDeviceTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in usbControllerList) {
                            index++;
                            try {
                                Dictionary<string, string> USBDevice = new Dictionary<string, string>();
                                CimHelper.AddDataValue(USBDevice, "Caption", o["Caption"]);
                                CimHelper.AddDataValue(USBDevice, "Manufacturer", o["Manufacturer"]);
                                CimHelper.AddDataValue(USBDevice, "Status", o["Status"]);
                                USBDeviceTable.Add(USBDevice);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_USBController record ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "USBDevice", USBDeviceKeys.FIELDS, USBDeviceKeys.KEYS, USBDeviceTable.ToArray());
                    }
                }
                #endregion
                #region "****  Win32_Printer  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Printer)) {
                    ArrayList printerList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Printer];
                    if (printerList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Printer({0})", printerList.Count);
                        }
                        List<Dictionary<string, string>> PrinterTable = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> o in printerList) {
                            index++;
                            try {
                                Dictionary<string, string> Printer = new Dictionary<string, string>();
                                // The WMI DriverName is stored as Name, and the printer's own Name
                                // is stored as Path.
                                CimHelper.AddDataValue(Printer, "Name", o["DriverName"]);
                                CimHelper.AddDataValue(Printer, "Path", o["Name"]);
                                CimHelper.AddDataValue(Printer, "Port", o["PortName"]);
                                CimHelper.AddDataValue(Printer, "SystemDefault", o["Default"]);
                                PrinterTable.Add(Printer);
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Printer record ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(tCims, "Printer", PrinterKeys.FIELDS, PrinterKeys.KEYS, PrinterTable.ToArray());
                    }
                }
                #endregion
                // Current Logged In User

                #region "****  GetLastLoggedInUser: set lastloggedinuser and save last logged in user to file.  *****"

                //Initialize the username, domain, and logged in to empty values.
                string UName = "";
                string UDomainName = "";
                bool loggedIn = false;
                try
                {
                    logger.DebugFormat("Running last-login patch");
                    // Full scans also update DiscoveryConfig with the current user. A DoSimpleScan
                    // after a full scan therefore sees this user as already logged in and reports
                    // nothing new.
                    GetLastLoggedInUser objGetLogin = new GetLastLoggedInUser(logger);

                    //Get the username and domain of the user that is currently logged in.
                    string userNameWithDomain = objGetLogin.GetLoggedInUser(LOCALHOST);
                    objGetLogin = null;

                    //If the userNameWithDomain string is empty, and the user was logged in ...
                    if (string.IsNullOrEmpty(userNameWithDomain))
                    {
                        //... and logged in user name isn't empty, if they were logged in at some point...
                        if (!string.IsNullOrEmpty(DiscoveryConfig.Instance.LoggedInUserName) && DiscoveryConfig.Instance.UserLoggedIn == true)
                        {
                            //...set the username and UDomainName to what was saved last...
                            UName = DiscoveryConfig.Instance.LoggedInUserName;
                            UDomainName = DiscoveryConfig.Instance.LoggedInUserDomain;
                            //...and since they are not currently logged in, set UserLoggedIn = false.
                            DiscoveryConfig.Instance.UserLoggedIn = loggedIn = false;
                            // Saving false means the next scan with no user finds UserLoggedIn
                            // false and reports nothing, so a logoff is reported only once.
                            DiscoveryConfig.Instance.Save();
                        }
                    }
                    else //Else--if you found the current logged in username and domain...
                    {
                        int slashIndex = userNameWithDomain.LastIndexOf('\\');

                        //...and use substring functions to separate them.
                        if (slashIndex != -1)
                        {
                            UDomainName = userNameWithDomain.Substring(0, slashIndex);
                            UName = userNameWithDomain.Substring(slashIndex + 1);
                        }
                        else
                        {
                            UName = userNameWithDomain;
                            UDomainName = System.Environment.MachineName;
                        }

                        //Now that you have the username and domain, save them in your configuration...
                        DiscoveryConfig.Instance.LoggedInUserName = UName;
                        DiscoveryConfig.Instance.LoggedInUserDomain = UDomainName;
                        //...and set logged in status to true
                        DiscoveryConfig.Instance.UserLoggedIn = loggedIn = true;
                        DiscoveryConfig.Instance.Save();
                    }
                }
                catch (Exception ex)
                {
                    // Failures here are logged only at debug level. Whatever UName and UDomainName
                    // were already set stay set, so a table may still be added below.
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("PrepareData, GetLoggedInUser, Exception: {0}", ex.ToString());
                    }
                }

                // No table is added when no user is known, that is, when nobody is logged in now
                // and nobody is remembered as logged in.
                if (!string.IsNullOrEmpty(UName))
                {
                    Dictionary<string, string> loginDictionary = new Dictionary<string, string>();
                    if (!string.IsNullOrEmpty(UName))
                    {
                        CimHelper.AddDataValue(loginDictionary, "username", UName);
                        CimHelper.AddDataValue(loginDictionary, "userdomain", UDomainName);

                        //Write data to asset discovery serivce delivery.
                        CimHelper.AddDataValue(loginDictionary, "stillloggedin", loggedIn.ToString());
                    }
                    CimHelper.AddCimDataTable(tCims, "lastloggedinuser", LastLoginUserKeys.FIELDS, LastLoginUserKeys.KEYS, loginDictionary);
                }

                #endregion
                #region "****  WQL_Win32_Battery  *****"
                List<Dictionary<string, string>> BatteryTable = new List<Dictionary<string, string>>();
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Battery)) {
                    ArrayList batteryList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Battery];
                    if (batteryList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Battery({0})", batteryList.Count);
                        }
                        foreach (Dictionary<string, string> o in batteryList) {
                            index++;
                            try {
                                // Win32_Battery runs first and seeds BatteryTable. The
                                // portable-battery section merges into these rows by device id, so
                                // the two loops must keep this order.
                                if (!string.IsNullOrEmpty(o["DeviceID"]) && !string.IsNullOrEmpty(o["Name"])) {
                                Dictionary<string, string> Battery = new Dictionary<string, string>();
                                CimHelper.AddDataValue(Battery, "BatteryDeviceID", o["DeviceID"]);
                                // FilterAscii keeps printable ASCII plus tab, CR and LF, and drops
                                // every other character from the battery name.
                                CimHelper.AddDataValue(Battery, "BatteryName", FilterAscii(o["Name"]));
                                CimHelper.AddDataValue(Battery, "Description", o["Description"]);
                                CimHelper.AddDataValue(Battery, "Chemistry", o["Chemistry"]);
                                CimHelper.AddDataValue(Battery, "DesignVoltage", o["DesignVoltage"]);
                                CimHelper.AddDataValue(Battery, "DesignCapacity", o["DesignCapacity"]);
                                BatteryTable.Add(Battery);
                            }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Battery revord ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    }
                }
                #endregion
                #region "****  WQL_Win32_PortableBattery  *****"
                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PortableBattery)) {
                    ArrayList batteryList = wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PortableBattery];
                    if (batteryList != null) {
                        index = 0;
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PortableBattery({0})", batteryList.Count);
                        }
                        foreach (Dictionary<string, string> o in batteryList) {
                            index++;
                            try {
                                Dictionary<string, string> Battery = null;
                                if (!string.IsNullOrEmpty(o["DeviceID"]) && !string.IsNullOrEmpty(o["Name"])) {
                                    // Matches on BatteryDeviceID using CompareTo. A match reuses
                                    // the Win32_Battery row; otherwise a new row is built with the
                                    // same fields. Location, Manufacturer and ManufacturerDate are
                                    // then added to whichever row was chosen.
                                    foreach (Dictionary<string, string> dict in BatteryTable) {
                                        string deviceID = CimHelper.FindDataValue(dict, "BatteryDeviceID");
                                    if (deviceID.CompareTo(o["DeviceID"]) == 0) {
                                        Battery = dict;
                                        break;
                                    }
                                }
                                    if (Battery == null) {
                                    Battery = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(Battery, "BatteryDeviceID", o["DeviceID"]);
                                    CimHelper.AddDataValue(Battery, "BatteryName", FilterAscii(o["Name"]));
                                    CimHelper.AddDataValue(Battery, "Description", o["Description"]);
                                    CimHelper.AddDataValue(Battery, "Chemistry", o["Chemistry"]);
                                    CimHelper.AddDataValue(Battery, "DesignVoltage", o["DesignVoltage"]);
                                    CimHelper.AddDataValue(Battery, "DesignCapacity", o["DesignCapacity"]);
                                    BatteryTable.Add(Battery);
                                }
                                    CimHelper.AddDataValue(Battery, "Location", o["Location"]);
                                    CimHelper.AddDataValue(Battery, "Manufacturer", o["Manufacturer"]);
                                    CimHelper.AddDataValue(Battery, "ManufacturerDate", o["ManufactureDate"]);
                                }
                            } catch (Exception e) {
                                if (logger.IsErrorEnabled) {
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PortableBattery revord ({0}) Exception {1}", index, e.ToString());
                                }
                            }
                        }
                    }
                }
                #endregion
                // Added after both battery sections, so rows merged by the portable pass are
                // included. Like MediaAccessDevice, it is added even when neither battery query
                // was present, with an empty array.
                CimHelper.AddCimDataTable(tCims, "Battery", BatteryKeys.FIELDS, BatteryKeys.KEYS, BatteryTable.ToArray());
            }
            // Runs even when wmiResults was null, so qstenabled and these four tables are added
            // unless the method returned early or threw.
            CimHelper.AddDataValue(computerSystem, "qstenabled", (bIsQstEnabled == true) ? "1" : "0");
            CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computerSystem);
            CimHelper.AddCimDataTable(tCims, "OperatingSystem", OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, operatingSystem);
            CimHelper.AddCimDataTable(tCims, "NetworkAdapter", NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, networkAdapter.ToArray());
            CimHelper.AddCimDataTable(tCims, "NetworkAdapterConfiguration", NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, networkAdapterConfig.ToArray());
            } catch (Exception e) {
                if (logger.IsErrorEnabled) {
                    logger.Error("PrepareData: T_AssetData marshalling failed", e);
                }
                // Tables added before the failure remain in tCims, and some or all of the four
                // final tables may be missing.
                return false;
            }
        

            return true;
        }

		/// <summary>
		/// Strips the trademark and registered signs from the OS caption through
		/// RemoveRegisteredAndTMSymbols.
		/// </summary>
		private string FormateOSName(string caption) {
			return RemoveRegisteredAndTMSymbols(caption);
		}

        /// <summary>
        /// Expects a CIM-style digit string: characters 0-7 are yyyyMMdd, 8-13 are HHmmss, 14 is a
        /// dot, and 15-17 are the first three fraction digits. A longer string yields yyyy-MM-dd
        /// HH:mm:ss.fff, so a fraction of .125000 becomes .125; exactly eight digits yield a
        /// 00:00:00.000 time. Other short lengths throw ArgumentOutOfRangeException, which the
        /// callers catch.
        /// </summary>
        private string FormatTimeString(string strTime) {
            //example: 20070219140000.125000
            string strRet = string.Empty;
            strRet = strTime.Substring(0, 4) + "-" + strTime.Substring(4, 2) + "-" + strTime.Substring(6, 2);
            if (strTime.Length > 8) {
                strRet += " " + strTime.Substring(8, 2) + ":" + strTime.Substring(10, 2) + ":" + strTime.Substring(12, 2) + "." + strTime.Substring(15, 3);
            } else {
                strRet += " 00:00:00.000";
            }
            return strRet;
        }

        /// <summary>
        /// Formats a DateTime in the same layout as the string overload. It is used for the
        /// registry install date.
        /// </summary>
        private string FormatTimeString(DateTime dateTime) {
            return dateTime.ToString("yyyy-MM-dd HH:mm:ss.fff");
        }

        ///<summary>
        ///Check whether a string contains only ASCII characters.
        ///</summary>
        private bool IsAsciiOnly(string strInput) {
            // Any character above 127 fails the check. An empty string returns true.
            foreach (char ch in strInput) {
                if (ch > 127) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Keeps characters 32 to 126 plus tab, LF and CR, in their original order. For example, a
        /// name containing an accented letter loses only that letter.
        /// </summary>
        private string FilterAscii(string strInput) {
            string strRet = "";
            foreach (char ch in strInput) {
                if ((ch >= 32 && ch <= 126) || (ch == '\t') || (ch == '\n') || (ch == '\r')) {
                    strRet += ch;
                }
            }
            return strRet;
        }

        /// <summary>
        /// Removes U+2122 (the trade mark sign, 8482) and U+00AE (the registered sign, 174) and
        /// keeps every other character in order.
        /// </summary>
        private string RemoveRegisteredAndTMSymbols(string strInput) {
            string strRet = "";
            foreach (char ch in strInput) {
                if (ch != (char)8482 && ch != (char)174) {
                    strRet += ch;
                }
            }
            return strRet;
        }

        /// <summary>
        /// Reads only the first fourteen characters as yyyyMMddHHmmss. Any fraction or offset after
        /// them is ignored, and the DateTime has Unspecified kind. Non-digits or out-of-range parts
        /// throw, which the uptime record's catch logs.
        /// </summary>
        private DateTime ConvertTime(string strTime) {
            int nYear, nMonth, nDate, nHour, nMinute, nSecond;
            nYear = Convert.ToInt32(strTime.Substring(0, 4));
            nMonth = Convert.ToInt32(strTime.Substring(4, 2));
            nDate = Convert.ToInt32(strTime.Substring(6, 2));
            nHour = Convert.ToInt32(strTime.Substring(8, 2));
            nMinute = Convert.ToInt32(strTime.Substring(10, 2));
            nSecond = Convert.ToInt32(strTime.Substring(12, 2));
            return new DateTime(nYear, nMonth, nDate, nHour, nMinute, nSecond);
        }               

        /// <summary>
        /// Keeps entries without a colon, so IPv4 addresses pass and IPv6 addresses are dropped.
        /// Order is preserved and the trailing comma is trimmed. An input of only IPv6 entries
        /// returns an empty string.
        /// </summary>
        private string FilterIPv6(string ips) {
            string strRet = "";
            foreach (string ip in ips.Split(',')) {
                if (ip.IndexOf(':') == -1) {
                    strRet += ip + ',';
                }
            }
            return strRet.Length > 0 ? strRet.Substring(0, strRet.Length - 1) : strRet;
        }

        /// <summary>
        /// Tries each comma-separated address in turn and returns the first confirmed host name, or
        /// null. A text that is not a valid address makes IPAddress.Parse throw. That exception is
        /// not caught here and reaches the record's catch in FormatWMIData.
        /// </summary>
        private string ResolveIPs(string ipString) {
            string hostName = null;

            foreach (string ip in ipString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries)) {
                hostName = ResolveIP(IPAddress.Parse(ip.Trim()), false);

                if (!string.IsNullOrEmpty(hostName))
                    return hostName;
            }
            return null;
        }

        /// <summary>
        /// Reverse-resolves the address and accepts a name only if a forward lookup of it returns
        /// the same address. The primary name is checked first, then the aliases in order. DNS
        /// errors give null; with bSetIPAsDefault true, a failed lookup returns the address text
        /// instead.
        /// </summary>
        private string ResolveIP(System.Net.IPAddress ipaddr, bool bSetIPAsDefault) {
            string strHostname = null;
            try {
                IPHostEntry he = Dns.GetHostEntry(ipaddr);
                if (CheckValidHost(ipaddr, he.HostName)) {
                    strHostname = he.HostName;
                } else {
                    foreach (string alias in he.Aliases) {
                        if (CheckValidHost(ipaddr, alias)) {
                            strHostname = alias;
                            break;
                        }
                    }
                }
            } catch (Exception e) {
                strHostname = null;

                if (logger.IsDebugEnabled)
                    logger.DebugFormat("DNS IP exception in ResolveIP, exception is {0}", e.ToString());
            }
            if (string.IsNullOrEmpty(strHostname)) {
                if (bSetIPAsDefault) {
                    strHostname = ipaddr.ToString();
                }
            }
            return strHostname;
        }

        /// <summary>
        /// Returns true only when strHost resolves and its address list contains ipAddr. Lookup
        /// errors are logged at debug level and give false.
        /// </summary>
        private bool CheckValidHost(IPAddress ipAddr, string strHost) {
            try {
                IPHostEntry he = Dns.GetHostEntry(strHost);
                foreach (IPAddress tmpaddr in he.AddressList) {
                    if (ipAddr.Equals(tmpaddr)) return true;
                }
            } catch (Exception e) {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("DNS IP exception in CheckValidHost, exception is {0}", e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Rounds to the nearest multiple of unit with Decimal.Round, which rounds halves to even.
        /// With unit 10, 2394 gives 2390, 2395 gives 2400 and 2385 gives 2380. Non-numeric input
        /// throws FormatException.
        /// </summary>
        private string RoundNumber(string input, int unit) {
            int number = int.Parse(input);
            return ((int)Decimal.Round((decimal)number / unit, 0) * unit).ToString();
        }

        /// <summary>
        /// Use regular expression to filter hot fix by name.
        /// </summary>
        private bool IsNotHotFix(string strInput) {
            // Returns false when a name pairs Windows with HotFix or Update, Security with Update,
            // or Microsoft with HotFix, as judged by RegexCommand.Search. Each word is tested on
            // its own, so the two may appear anywhere in the name; for example, Security Update
            // for Some Product is filtered out.
            if (RegexCommand.Search(strInput, "Windows", true) && RegexCommand.Search(strInput, "HotFix", true)) {
                return false;
            }
            if (RegexCommand.Search(strInput, "Windows", true) && RegexCommand.Search(strInput, "Update", true)) {
                return false;
            }
            if (RegexCommand.Search(strInput, "Security", true) && RegexCommand.Search(strInput, "Update", true)) {
                return false;
            }
            if (RegexCommand.Search(strInput, "Microsoft", true) && RegexCommand.Search(strInput, "HotFix", true)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns only the executable file name, wrapped in double quotes. A quoted path is cut at
        /// its closing quote, so "C:\Dir\svc.exe" -k gives "svc.exe". An unquoted path is cut at
        /// the first space after the last backslash, so C:\Dir\svc.exe -k gives "svc.exe". When
        /// that part is one character or less, the text through the closing quote, or the whole
        /// path, is returned instead.
        /// </summary>
        private string GetExeName(string strFullPath) {
            string strExeName = "";
            if (strFullPath.IndexOf('\"') == 0) {
                int nFirstQuote = strFullPath.IndexOf('\"', 1);
                if (-1 == nFirstQuote) {
                    nFirstQuote = strFullPath.Length;
                }
                int nLastSlant = strFullPath.LastIndexOf('\\', nFirstQuote);
                nLastSlant = (-1 == nLastSlant) ? 0 : nLastSlant;
                int nCount = nFirstQuote - nLastSlant - 1;
                if (1 < nCount) {
                    strExeName = strFullPath.Substring(nLastSlant + 1, nCount);
                    strExeName = '\"' + strExeName + '\"';
                } else {
                    strExeName = strFullPath.Substring(0, nFirstQuote + 1);
                }
            } else {
                int nLastSlant = strFullPath.LastIndexOf('\\');
                nLastSlant = (-1 == nLastSlant) ? 0 : nLastSlant;
                int nFirstSpace = strFullPath.IndexOf(' ', nLastSlant);
                nFirstSpace = (-1 == nFirstSpace) ? strFullPath.Length : nFirstSpace;
                int nCount = nFirstSpace - nLastSlant - 1;
                if (1 < nCount) {
                    strExeName = strFullPath.Substring(nLastSlant + 1, nCount);
                } else {
                    strExeName = strFullPath;
                }
                strExeName = '\"' + strExeName + '\"';
            }
            return strExeName;
        }


        private void DoWsusAssetDisco(List<T_CimData> tCims, AssetDiscoFactory.AssetCollectorType collector ) {
        }


        /// <summary>
        /// Reports only the logged-on user and tells the caller through sendResponse whether that
        /// user's state changed since the last saved one. The preset true is overwritten by
        /// FormatWMISimpleData, which sets sendResponse on every path.
        /// </summary>
        public T_AssetData DoSimpleScan(DTORequest taskParameters, out bool sendResponse, bool firstScanAtStartUP) {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("NALocalAssetScanner DoSimpleScan started");
            }
            T_AssetData assetData = null;
            sendResponse = true;
            FormatWMISimpleData(out assetData, out sendResponse, firstScanAtStartUP);
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("NALocalAssetScanner DoSimpleScan ended");
            }
            return assetData;
        }

        /// <summary>
        /// Compares the current user with the one saved in DiscoveryConfig to decide what to
        /// report. No user now but one saved as logged in: report that user as logged off and send.
        /// No user and none saved: do not send. Same user already saved: do not send. A different
        /// user: save and send. firstScanAtStartUP forces a lastloggedinuser table into the asset
        /// but does not change sendResponse.
        /// </summary>
        private void FormatWMISimpleData(out T_AssetData asset, out bool sendResponse, bool firstScanAtStartUP)
        {

            List<T_CimData> tCimsData = new List<T_CimData>();
            sendResponse = true;
            string UName = string.Empty;
            string UDomainName = string.Empty;

            //Initialize the status of logged in to false.
            bool loggedIn = false;
            asset = null;

            try
            {
                //GetLastLoggedInUser object needed for accessing its method(s).
                GetLastLoggedInUser objGetLogin = new GetLastLoggedInUser(logger);
                //Get the username and domain of the user that is currently logged in.
                string userNameWithDomain = objGetLogin.GetLoggedInUser(LOCALHOST);
                objGetLogin = null;

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("FormatWMISimpleData: Current Logged In User: {0}", userNameWithDomain);
                }

                // Any character outside 0x20-0x7F rejects the whole scan. The exception lands in
                // the catch below, which sets sendResponse false and leaves asset null.
                if (System.Text.RegularExpressions.Regex.IsMatch(userNameWithDomain, @"[^\u0020-\u007F]"))
                {
                    throw new Exception("The username contains invalid characters.");
                }
                else if (String.IsNullOrEmpty(userNameWithDomain))
                {
                    if (!string.IsNullOrEmpty(DiscoveryConfig.Instance.LoggedInUserName) &&
                        DiscoveryConfig.Instance.UserLoggedIn == true)
                    {
                        UName = DiscoveryConfig.Instance.LoggedInUserName;
                        UDomainName = DiscoveryConfig.Instance.LoggedInUserDomain;

                        // Persisting false makes the logoff be reported only once. The saved name
                        // and domain are kept for later comparisons.
                        DiscoveryConfig.Instance.UserLoggedIn = false;
                        DiscoveryConfig.Instance.Save();
                        sendResponse = true;

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMISimpleData: {0}\\{1} has logged off.", UDomainName, UName);
                        }
                    }
                    else
                    {
                        sendResponse = false;
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMISimpleData: No user is logged in.");
                        }
                    }
                }
                else
                {
                    loggedIn = true;

                    int index = userNameWithDomain.LastIndexOf('\\');
                    // Unlike the full scan, a backslash at position 0 is not treated as a
                    // separator here. The whole string becomes the name, and the machine name
                    // becomes the domain.
                    if (index > 0)
                    {
                        UDomainName = userNameWithDomain.Substring(0, index);
                        UName = userNameWithDomain.Substring(index + 1);

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMISimpleData: User is from domain {0}", UDomainName);
                        }
                    }
                    else
                    {
                        UName = userNameWithDomain;
                        UDomainName = System.Environment.MachineName;
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMISimpleData: User is a local user.");
                        }
                    }

                    if (UDomainName.Equals(DiscoveryConfig.Instance.LoggedInUserDomain, StringComparison.OrdinalIgnoreCase) &&
                        UName.Equals(DiscoveryConfig.Instance.LoggedInUserName, StringComparison.OrdinalIgnoreCase) &&
                        DiscoveryConfig.Instance.UserLoggedIn == true)
                    {
                        sendResponse = false;
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMISimpleData: {0} is still logged in.", userNameWithDomain);
                        }
                    }
                    else
                    {
                        // The name, domain and logged-in flag are saved together, so the next scan
                        // compares against this user.
                        DiscoveryConfig.Instance.LoggedInUserName = UName;
                        DiscoveryConfig.Instance.LoggedInUserDomain = UDomainName;
                        DiscoveryConfig.Instance.UserLoggedIn = loggedIn;
                        DiscoveryConfig.Instance.Save();
                        sendResponse = true;
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMISimpleData: {0} has logged in.", userNameWithDomain);
                        }
                    }
                }

                //Write data to asset discovery serivce delivery.
                if ((!string.IsNullOrEmpty(UName) && sendResponse != false) || firstScanAtStartUP)
                {
                    // A logoff report carries the saved name with stillloggedin False. On a
                    // startup scan with no user at all, the table holds an empty name and domain.
                    Dictionary<string, string> loginDictionary = new Dictionary<string, string>();
                    CimHelper.AddDataValue(loginDictionary, "username", UName);
                    CimHelper.AddDataValue(loginDictionary, "userdomain", UDomainName);
                    CimHelper.AddDataValue(loginDictionary, "stillloggedin", loggedIn.ToString());
                    CimHelper.AddCimDataTable(tCimsData, "lastloggedinuser", LastLoginUserKeys.FIELDS, LastLoginUserKeys.KEYS, loginDictionary);
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("FormatWMISimpleData: Formatting Current Logged In User asset data.");
                    }
                }

                // An asset is built even when no table was added, so asset is non-null unless an
                // exception occurred. sendResponse is what separates a change from no change.
                asset = CimHelper.CreateLocalAssetData(tCimsData.ToArray(), null);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("PrepareData, CurrentLoggedInUser, Exception: {0}", e.ToString());
                }
                sendResponse = false;
            }
        }

        /// <summary>
        /// Builds an asset with one lastloggedinuser table from a name that may carry a domain
        /// prefix, keeping only the part after the last backslash. With an empty name, no table is
        /// added and the asset has no tables.
        /// </summary>
        private T_AssetData FormatSimpleAssetData(String UNameWithDomain) {
            T_AssetData assetData = new T_AssetData();
            List<T_CimData> tCimsData = new List<T_CimData>();

            Dictionary<string, string> loginDictionary = new Dictionary<string, string>();
            String UName = "";
            //Use substring functions to separate them.
            int index = UNameWithDomain.LastIndexOf('\\');
            if (index != -1) {
                UName = UNameWithDomain.Substring(index + 1);
            } else {
                UName = UNameWithDomain;
            }
            if (!string.IsNullOrEmpty(UName)) {
               CimHelper.AddDataValue(loginDictionary, "username", UName);
                CimHelper.AddDataValue(loginDictionary, "userdomain", UName);
                CimHelper.AddCimDataTable(tCimsData, "lastloggedinuser", LastLoginUserKeys.FIELDS, LastLoginUserKeys.KEYS, loginDictionary);
            }

            assetData = CimHelper.CreateLocalAssetData(tCimsData.ToArray(), null);

            return assetData;
        }

        /// <summary>
        /// Maps a numeric memory-type code string to a name; for example, 20 gives DDR and 21 gives
        /// DDR-2. Empty input and any code outside 1 to 21, such as 0, give Unknown.
        /// </summary>
        string GetMemoryType(string input) {
            string strRet = "Unknown";
            if (string.IsNullOrEmpty(input)) return strRet;

            switch (input) {
                case "1":
                    strRet = "Other";
                    break;
                case "2":
                    strRet = "DRAM";
                    break;
                case "3":
                    strRet = "Synchronous DRAM";
                    break;
                case "4":
                    strRet = "Cache DRAM";
                    break;
                case "5":
                    strRet = "EDO";
                    break;
                case "6":
                    strRet = "EDRAM";
                    break;
                case "7":
                    strRet = "VRAM";
                    break;
                case "8":
                    strRet = "SRAM";
                    break;
                case "9":
                    strRet = "RAM";
                    break;
                case "10":
                    strRet = "ROM";
                    break;
                case "11":
                    strRet = "Flash";
                    break;
                case "12":
                    strRet = "EEPROM";
                    break;
                case "13":
                    strRet = "FEPROM";
                    break;
                case "14":
                    strRet = "EPROM";
                    break;
                case "15":
                    strRet = "CDRAM";
                    break;
                case "16":
                    strRet = "3DRAM";
                    break;
                case "17":
                    strRet = "SDRAM";
                    break;
                case "18":
                    strRet = "SGRAM";
                    break;
                case "19":
                    strRet = "RDRAM";
                    break;
                case "20":
                    strRet = "DDR";
                    break;
                case "21":
                    strRet = "DDR-2";
                    break;
            }
            return strRet;
        }
        /// <summary>
        /// Maps a chassis code string to a name; for example, 3 gives Desktop and 10 gives
        /// Notebook. Empty input and codes outside 1 to 24 give Unknown, and so does code 2 itself.
        /// </summary>
        string GetChassisName(string input) {
            string strRet = "Unknown";
            if (string.IsNullOrEmpty(input)) return strRet;

            switch (input) {
                case "1":
                    strRet = "Other";
                    break;
                case "2":
                    strRet = "Unknown";
                    break;
                case "3":
                    strRet = "Desktop";
                    break;
                case "4":
                    strRet = "Low Profile Desktop";
                    break;
                case "5":
                    strRet = "Pizza Box";
                    break;
                case "6":
                    strRet = "Mini Tower";
                    break;
                case "7":
                    strRet = "Tower";
                    break;
                case "8":
                    strRet = "Portable";
                    break;
                case "9":
                    strRet = "Laptop";
                    break;
                case "10":
                    strRet = "Notebook";
                    break;
                case "11":
                    strRet = "Handheld";
                    break;
                case "12":
                    strRet = "Docking Station";
                    break;
                case "13":
                    strRet = "All-in-One";
                    break;
                case "14":
                    strRet = "Sub-Notebook";
                    break;
                case "15":
                    strRet = "Space Saving";
                    break;
                case "16":
                    strRet = "Lunch Box";
                    break;
                case "17":
                    strRet = "Main System Chassis";
                    break;
                case "18":
                    strRet = "Expansion Chassis";
                    break;
                case "19":
                    strRet = "Sub-Chassis";
                    break;
                case "20":
                    strRet = "Bus Expansion Chassis";
                    break;
                case "21":
                    strRet = "Peripheral Chassis";
                    break;
                case "22":
                    strRet = "Storage Chassis";
                    break;
                case "23":
                    strRet = "Rack Mount Chassis";
                    break;
                case "24":
                    strRet = "Sealed-case PC";
                    break;
                default:
                    strRet = "Unknown";
                    break;
            }
            return strRet;
        }

        /// <summary>
        /// Used when no licensing-product query result exists. Scans a license text file in the
        /// Windows system32 folder for the first line containing EULAID:, and passes the text after
        /// that line's first colon to LicenseUtil.GetLicenseType. If the file cannot be opened, a
        /// warning is logged and Other is returned.
        /// </summary>
        private string ProcessLicenseType() {
			string licenseType = "Other";
            if (logger.IsDebugEnabled) {
                logger.Debug("PrepareData: Attempting to determine Windows license type...");
			}
			try {
				FileStream fs = File.Open(@"C:\Windows\system32\eula.txt", FileMode.Open);
				TextReader tr = new StreamReader(fs);
                while ((licenseType = tr.ReadLine()) != null) {
					if (licenseType.Contains("EULAID:")) {
						string assetKey = licenseType.Substring(licenseType.IndexOf(':') + 1);
                        licenseType = LicenseUtil.GetLicenseType(assetKey);
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: License key type: {0}", licenseType);
						}
                        break;
					}
				}
				tr.Close();
			} catch (Exception) {
				if (logger.IsWarnEnabled) {
					logger.WarnFormat("PrepareData: Could not determine Windows license type");
				}
			}
			return licenseType;
		}

        /// <summary>
        /// Attaches ProductId, LicenseKey and LicenseType from LicenseUtil.ExtractKeys to the
        /// uninstall records. A key set matches a record when its product name equals the
        /// DisplayName ignoring case, or when the set's own name equals it exactly. Fields already
        /// present are never overwritten, so the first matching set wins. Office sets get their
        /// type from GetOfficeLicenseType on their Path; other matches get a null type.
        /// </summary>
        private void AppendLicenseKeysMain(ArrayList appData) {
            Dictionary<string, Dictionary<string, string>> allKeys = LicenseUtil.ExtractKeys();
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("PrepareData: AppendLicenseKeysMain: License keys found: {0}", allKeys.Count);
            }
            try {
                Dictionary<string, string> keyDict;
                foreach (string keyDictName in allKeys.Keys) {
                    if (logger.IsDebugEnabled) {
                        logger.DebugFormat("PrepareData: AppendLicenseKeysMain: Processing {0}", keyDictName);
                    }
                    keyDict = allKeys[keyDictName];
                    foreach (string k in keyDict.Keys) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("PrepareData: AppendLicenseKeysMain: {0}=<hidden>", k);
                        }
                    }
                    foreach (Dictionary<string, string> d in appData) {
                        if (KeyExists(d, "DisplayName")) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("PrepareData: AppendLicenseKeysMain: DisplayName={0}", d["DisplayName"]);
                            }
                            if ((KeyExists(keyDict, RegistryConstants.KEY_PRODUCT_NAME) && keyDict[RegistryConstants.KEY_PRODUCT_NAME].Equals(d["DisplayName"], StringComparison.OrdinalIgnoreCase)) ||
                                    keyDictName.Equals(d["DisplayName"])) {
                                if (!d.ContainsKey("ProductId")) {
                                    // keyDict is indexed directly for the product id and digital
                                    // id, so a matching key set must hold both entries. A missing
                                    // one throws, and the catch below ends the whole pass.
                                    d.Add("ProductId", keyDict[RegistryConstants.KEY_PRODUCT_ID]);
                                }
                                if (!d.ContainsKey("LicenseKey")) {
                                    d.Add("LicenseKey", keyDict[RegistryConstants.KEY_DIGITAL_ID]);
                                }
                                if (!d.ContainsKey("LicenseType")) {
                                    if (keyDictName.Contains("Microsoft") && keyDictName.Contains("Office") && KeyExists(keyDict, "Path")) {
                                        d.Add("LicenseType", LicenseUtil.GetOfficeLicenseType(keyDict["Path"]));
                                    } else {
                                        d.Add("LicenseType", null);
                                    }
                                }
                            }
                        }
                    }
                }
                // Every record ends up with all three keys, even as null, so FormatWMIData can
                // index them without KeyNotFoundException. An exception in the matching loop above
                // skips this padding as well.
                foreach (Dictionary<string, string> d in appData) {
                    if (!d.ContainsKey("ProductId")) {
                        d.Add("ProductId", null);
                    }
                    if (!d.ContainsKey("LicenseKey")) {
                        d.Add("LicenseKey", null);
                    }
                    if (!d.ContainsKey("LicenseType")) {
                        d.Add("LicenseType", null);
                    }
                }
            } catch (Exception e) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat("PrepareData: AppendLicenseKeysMain Error: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true only when the key exists and its value is non-empty. A key holding null or
        /// an empty string counts as absent.
        /// </summary>
        private bool KeyExists(Dictionary<string, string> dict, string name) {
            return (dict.ContainsKey(name) && !string.IsNullOrEmpty(dict[name]));
        }

        /// <summary>
        /// Order matters: duplicates are collapsed before keys are attached, so each surviving
        /// record receives license data once. Both steps catch and log their own exceptions, and
        /// this catch logs anything else.
        /// </summary>
        private void MergeLicenseInfo(ArrayList appData) {
            try {
                WMI_UninstallCleanUp(appData);
                AppendLicenseKeysMain(appData);
            } catch (Exception e) {
                if (logger.IsErrorEnabled) {
                    logger.ErrorFormat("PrepareData: MergeLicenseInfo Error: {0}", e.ToString());
                }
            }
        }

        /// <summary>
        /// Keeps records that have a DisplayName, no ParentDisplayName, no ReleaseType and a
        /// non-hotfix name, merging same-name records through ReplaceDict, and then replaces
        /// appData's contents with that list. If nothing qualifies, appData is left as it was. A
        /// record missing any indexed key throws during the loop, before the list is touched; a
        /// warning is logged and appData stays unchanged.
        /// </summary>
        private void WMI_UninstallCleanUp(ArrayList appData) {
            //This list contains the list of WMI_Uninstall that has been cleaned up.
            //Those are "independent" application(ParentDisplayName is empty) and doesn't contains hot fix in DisplayName
            List<Dictionary<string, string>> WMI_Uninstall_CleanList = new List<Dictionary<string, string>>();


            try {
                //Clean up the whole WMI_Uninstall list
                foreach (Dictionary<string, string> appDict in appData) {
                    if (!string.IsNullOrEmpty(appDict["DisplayName"]) && 
                        string.IsNullOrEmpty(appDict["ParentDisplayName"]) && 
                        IsNotHotFix(appDict["DisplayName"]) &&
                        string.IsNullOrEmpty(appDict["ReleaseType"])) {
                        ReplaceDict(WMI_Uninstall_CleanList, appDict);
                    }
                }

                //Clean up the WMI_UninstallList with what we gathered, namely WMI_Uninstall_CleanList
                if (WMI_Uninstall_CleanList.Count > 0) {
                    // Clear followed by AddRange rewrites the caller's ArrayList in place, so the
                    // applicationList reference in FormatWMIData sees the cleaned records.
                    appData.Clear();
                    appData.AddRange(WMI_Uninstall_CleanList.ToArray());
                }
            } catch (Exception e) {
                if (logger.IsWarnEnabled) {
                    logger.WarnFormat("PrepareData: WMI_UninstallCleanUp : Exception: {0}", e);
                }
            }
        }

        /// <summary>
        /// Merges dict into an existing entry with the same DisplayName, compared exactly and
        /// case-sensitively, by filling that entry's empty version, publisher, install date,
        /// uninstall string and parent name. If no entry matches, dict is appended. Example: a
        /// first record with an empty Publisher and a later same-name record with one leave a
        /// single entry holding that Publisher. The earlier entry's non-empty values are kept.
        /// </summary>
        private void ReplaceDict(List<Dictionary<string, string>> UninstallList, Dictionary<string, string> dict) {
            //search for the same following items in the existing list:
            //DisplayName

            bool bFound = false;
            foreach (Dictionary<string, string> curDict in UninstallList) {
                //if both are the same, no need to replace
                if (curDict["DisplayName"].Equals(dict["DisplayName"])) {
                    //fill in the missing field
                    if (string.IsNullOrEmpty(curDict["DisplayVersion"])) {
                        curDict["DisplayVersion"] = dict["DisplayVersion"];
                    }
                    if (string.IsNullOrEmpty(curDict["Publisher"])) {
                        curDict["Publisher"] = dict["Publisher"];
                    }
                    if (string.IsNullOrEmpty(curDict["InstallDate"])) {
                        curDict["InstallDate"] = dict["InstallDate"];
                    }
                    if (string.IsNullOrEmpty(curDict["UninstallString"])) {
                        curDict["UninstallString"] = dict["UninstallString"];
                    }
                    if (string.IsNullOrEmpty(curDict["ParentDisplayName"])) {
                        curDict["ParentDisplayName"] = dict["ParentDisplayName"];
                    }
                    bFound = true;
                    break;
                }
            }

            //if not found any previous duplicate, add to the cleanup list
            if (!bFound) {
                UninstallList.Add(dict);
            }
        }

        #endregion
    }
}
