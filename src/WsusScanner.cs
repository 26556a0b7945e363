/*
 * Collects the settings of a WSUS server on the local machine and hands them to the asset
 * discovery framework as CIM data tables. GetAssetDiscoData runs ScanWSUS. That scan requires the
 * IIS admin and WSUS services to be running, then reads the server's version, port and IIS site
 * index from the registry, and resolves the site's bound address through the IIS directory
 * service. Only for a supported version that answers through the administration API does it walk
 * the server's categories, classifications and languages into three lists. The registry and
 * address results live in static fields that later steps read, so ReadRegKeys must run before
 * GetWebSiteIP, and both must run before any connectivity check. After the tables are built the
 * three lists are cleared, because the builder hands out one shared scanner instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.localAssetScanner;

using Microsoft.UpdateServices.Administration;
using WUAManager;
using System.Net;
using System.DirectoryServices;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Constructed only by its nested builder or by the Main harness in this class, since the
    /// constructor is private.
    /// </summary>
    public class WsusScanner : BaseAssetCollector
    {
        #region Private members

        private static readonly AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.REGULAR);
        /// <summary>
        /// IIS site number from the registry, appended to the directory service path in
        /// GetWebSiteIP; it stays null until ReadRegKeys finds a version and may stay null if the
        /// value is absent.
        /// </summary>
        private static string m_IisWebSiteIndex = null;
        /// <summary>
        /// Version string from the registry; a missing or empty value makes ReadRegKeys return
        /// false, which stops the scan before any server config is recorded.
        /// </summary>
        private static string m_Version = null;
        /// <summary>
        /// Port kept as text, defaulting to "80" when the registry has none; it is parsed to an
        /// integer only at the moment of connecting.
        /// </summary>
        private static string m_PortNumber = null;
        private static string m_URL = null;
        /// <summary>
        /// Set by ReadRegKeys from the configured supported-version list; it gates collection of
        /// products, classifications and languages and is reported as "1" or "0". Like the other
        /// statics here, it keeps its value between scans in the same process.
        /// </summary>
        private static bool m_ISVersionSupported = false;

        /// <summary>
        /// Server settings of the current scan, recreated empty at the start of each ScanWSUS;
        /// GetAssetDiscoData uses its count to choose between full and empty tables.
        /// </summary>
        private Dictionary<string, string> WsusServerConfig;

        /// <summary>
        /// Registry path and value name of the Windows Update client id read by ScanWUASettings.
        /// </summary>
        private static string SUS_CLIENT_ID_HIVE = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\WindowsUpdate";
        private static string SUS_CLIENT_ID_KEY = "SusClientId";
        private static string SUS_CLIENT_SIG_HIVE = "SOFTWARE\\Policies\\Microsoft\\windows\\WindowsUpdate\\SusClientIdValidation";
        /// <summary>
        /// Filled by ScanWUASettings with a "guid" entry when the local client id matches the
        /// appliance id.
        /// </summary>
        private Dictionary<string, string> WUAConfig;

        /// <summary>
        /// Results of one scan, filled by GetAvailableWsusSettings and emptied by ObjectCleanup
        /// after each GetAssetDiscoData, since the same scanner instance is reused across calls.
        /// </summary>
        private List<WsusProduct> productList = new List<WsusProduct>();
        private List<WsusPatchClassification> patchClassifications = new List<WsusPatchClassification>();
        private List<WsusPatchLanguage> patchLanguages = new List<WsusPatchLanguage>();
        #endregion

        /// <summary>
        /// Table names, column names and key columns for the CIM tables built in GetAssetDiscoData.
        /// </summary>
        private static class WSUSServerkeys
        {
            public const string SERVER_CONFIG_TABLE_NAME = "wsus_server";
            public const string PRODUCTS_TABLE_NAME = "wsus_server_product";
            public const string LANGUAGES_TABLE_NAME = "wsus_server_language";
            public const string CLASSIFICATIONS_TABLE_NAME = "wsus_server_classification";
            public const string CLIENT_CONFIG_TABLE_NAME = "wsus_client";

            public const String FIELD_URL = "URL";
            public const String FIELD_PORT = "Port";
            public const String FIELD_VERSION = "Version";
            public const String FIELD_IS_VERSION_SUPPORTED = "versionsupportedbyagent";

            public const String PARENT_ID = "ParentProductID";
            public const String PRODUCT_ID = "ProductID";
            public const String PRODUCT_NAME = "ProductName";

            public const String LANGUAGE_ID = "LanguageISO";
            public const String LANGUAGE_NAME = "LanguageNAME";

            public const String CLASSIFICATION_ID = "ClassificationGUID";

            public const String CLASSIFICATION_NAME = "ClassificationTitle";

            public const String SUS_CLIENT_ID = "guid";
            public const String SUS_CLIENT_SIG = "connectiontimestamp";

            /// <summary>
            /// Field lists passed to CimHelper.AddCimDataTable, one array per table.
            /// </summary>
            public static readonly string[] SERVER_CONFIG_FIELDS = new string[] { WSUSServerkeys.FIELD_URL, WSUSServerkeys.FIELD_PORT, WSUSServerkeys.FIELD_VERSION, WSUSServerkeys.FIELD_IS_VERSION_SUPPORTED };
            public static readonly string[] PRODUCTS_FIELDS = new string[] { WSUSServerkeys.PARENT_ID, WSUSServerkeys.PRODUCT_ID, WSUSServerkeys.PRODUCT_NAME };
            public static readonly string[] LANGUAGE_FIELDS = new string[] { WSUSServerkeys.LANGUAGE_ID, WSUSServerkeys.LANGUAGE_NAME };
            public static readonly string[] CLASSIFICATION_FIELDS = new string[] { WSUSServerkeys.CLASSIFICATION_ID, WSUSServerkeys.CLASSIFICATION_NAME };
            public static readonly string[] SUS_CLIENT_FIELDS = new string[] { WSUSServerkeys.SUS_CLIENT_ID, WSUSServerkeys.SUS_CLIENT_SIG };

            /// <summary>
            /// Key column subsets for each table; a product row is keyed on its id together with
            /// its name, the other tables on a single column.
            /// </summary>
            public static readonly string[] SERVER_CONFIG_KEYS = new string[] { WSUSServerkeys.FIELD_URL };
            public static readonly string[] PRODUCTS_KEYS = new string[] { WSUSServerkeys.PRODUCT_ID, WSUSServerkeys.PRODUCT_NAME };
            public static readonly string[] CLASSIFICATION_KEYS = new string[] { WSUSServerkeys.CLASSIFICATION_ID };
            public static readonly string[] LANGUAGE_KEYS = new string[] { WSUSServerkeys.LANGUAGE_ID };
            public static readonly string[] SUS_CLIENT_KEYS = new string[] { WSUSServerkeys.SUS_CLIENT_ID };
        }

        /// <summary>
        /// Supplies the factory with the scanner for the Wsus collector type.
        /// </summary>
        public class WsusScannerBuilder : IAssetCollectorBuilder
        {
            #region Private members

            private WsusScanner _Scanner;

            #endregion

            #region IAssetCollectorBuilder Members

            public AssetDiscoFactory.AssetCollectorType CollectorType
            {
                get { return AssetDiscoFactory.AssetCollectorType.Wsus; }
            }

            public IAssetCollector BuildAssetCollector()
            {
                // The scanner is created on the first request and the same instance is returned
                // afterwards, so its list fields are shared by every caller of this builder.
                if (_Scanner == null)
                {
                    _Scanner = new WsusScanner();
                }
                return _Scanner;
            }
            #endregion
        }
        private WsusScanner()
            : base(AssetDiscoFactory.AssetCollectorType.Wsus)
        {
        }
        /// <summary>
        /// Reads the WSUS setup values from HKLM into the static fields. Returns true when a
        /// version string is present, whether or not that version is supported; any exception is
        /// logged and yields false.
        /// </summary>
        private static Boolean ReadRegKeys()
        {
            Boolean retVal = false;
            try
            {
                m_Version = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKLM, "SOFTWARE\\Microsoft\\Update Services\\Server\\Setup", "VersionString");

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("ReadRegKeys: {0}", m_Version);
                }

                if (!String.IsNullOrEmpty(m_Version))
                {
                    m_PortNumber = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKLM, "SOFTWARE\\Microsoft\\Update Services\\Server\\Setup", "PortNumber");
                    // A missing port falls back to "80", so an absent PortNumber leaves "80" for
                    // both the admin API connection and the URL probe.
                    m_PortNumber = String.IsNullOrEmpty(m_PortNumber) ? "80" : m_PortNumber;

                    // If this value is absent the index stays null, and GetWebSiteIP then queries
                    // the w3svc path with nothing appended.
                    m_IisWebSiteIndex = RegistryUtil.ReadRegKey64Numeric(RegistryUtil.Hive.HKLM, "SOFTWARE\\Microsoft\\Update Services\\Server\\Setup", "IISTargetWebSiteIndex");

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("ReadRegKeys: IISIndex {0}, Port {1}", m_IisWebSiteIndex, m_PortNumber);
                    }

                    // Support is decided only by the configured list; an unsupported version still
                    // makes this method return true, so the server settings are reported with the
                    // supported flag at "0".
                    if (CheckVersionSupported(m_Version))
                    {
                        m_ISVersionSupported = true;
                    }
                    else
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("ReadRegKeys-CheckVersionSupported:: This WSUS Server version '{0}' is NOT listed in the Supported Versions '{1}'", m_Version, DiscoveryConfig.Instance.WSUSVersionsSupported);
                        }
                        m_ISVersionSupported = false;
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("ReadRegKeys: {0} {1}", m_PortNumber, m_IisWebSiteIndex);
                    }

                    retVal = true;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("ReadRegKeys: {0}", retVal);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ReadRegKeys: {0}", e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Splits the configured comma-separated list, drops empty entries, trims each one and
        /// compares it case-insensitively with the registry version. For example, a list "a, B"
        /// matches a version "b". A failure while reading or splitting the list, such as a null
        /// setting, is logged at info level and counts as unsupported.
        /// </summary>
        private static bool CheckVersionSupported(string WSUSServerVersion)
        {
            bool retVal = false;

            try
            {
                string[] VersionsSupported = DiscoveryConfig.Instance.WSUSVersionsSupported.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (String supportedVersion in VersionsSupported)
                {
                    if (supportedVersion.Trim().Equals(WSUSServerVersion, StringComparison.CurrentCultureIgnoreCase))
                    {
                        retVal = true;
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("CheckVersionSupported:: This WSUS Server version '{0}' is supported", WSUSServerVersion);
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("CheckVersionSupported- Failed:: Exception '{0}'", e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Returns true only when both IISADMIN and WsusService report running. An exception from
        /// the service query is logged and counts as not running, which makes ScanWSUS stop before
        /// it reads the registry.
        /// </summary>
        private static Boolean CheckServices()
        {
            Boolean retVal = false;

            try
            {
                string svcIISAdmin = "IISADMIN";
                string svcWSUS = "WsusService";

                if (ServiceUtil.IsRunning(svcIISAdmin) && ServiceUtil.IsRunning(svcWSUS))
                {
                    retVal = true;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("CheckServices: {0}", retVal);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("CheckServices: {0}", e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Reads the ServerBindings of the IIS site chosen by m_IisWebSiteIndex and turns the
        /// address part of the first binding into m_URL. It returns false on any exception.
        /// </summary>
        private static bool GetWebSiteIP()
        {
            Boolean retVal = false;

            try
            {
                DirectoryEntry entry = new DirectoryEntry("IIS://localhost/w3svc/" + m_IisWebSiteIndex);
                PropertyValueCollection pvc = entry.Properties["ServerBindings"];

                string[] bindings = null;
                // IIS bindings have the form address:port:host, so after splitting on ':' the
                // first element is the address; a binding of ":8530:" gives an empty address.
                if (pvc != null && pvc.Count > 0)
                {
                    //Get the website listening location
                    bindings = pvc[0].ToString().Split(':');
                }
                // The entry is released before the address is used, since only the split array is
                // needed from here on.
                entry.Dispose();

                // With no bindings the array is still null, so this line throws and the method
                // returns false through the catch below.
                m_URL = bindings[0];
                m_URL = String.IsNullOrEmpty(m_URL) ? "127.0.0.1" : m_URL;
                m_URL = "http://" + m_URL;

                retVal = true;

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("GetWebSiteIP: {0}", retVal);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetWebSiteIP: {0}", e);
                }
            }
            return retVal;
        }

        /// <summary>
        /// Confirms that the WSUS administration API answers on the resolved host and port. The
        /// scheme is stripped from m_URL, the connection is opened without a secure channel, and a
        /// server reporting a major version above zero counts as reachable. Exceptions such as a
        /// refused connection are logged and give false.
        /// </summary>
        private static Boolean CheckConnectivity()
        {
            Boolean retVal = false;

            try
            {
                IUpdateServer updateServer = null;

                Int32 portNo = -1;
                // A port that doesn't parse as a number means no connection is tried and the
                // check returns false.
                if (Int32.TryParse(m_PortNumber, out portNo))
                {
                    updateServer = AdminProxy.GetUpdateServer(m_URL.Replace("http://", ""), false, portNo);
                    // A major version of 0 counts as unreachable even when no exception occurred.
                    if (updateServer.Version.Major > 0)
                    {
                        retVal = true;
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("CheckConnectivity: {0}", retVal);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("CheckConnectivity: Failed: {0}", e);
                }
            }
            return retVal;
        }

        private static Boolean CheckURLConnectivity()
        {
            Boolean retVal = false;
            HttpWebRequest webRequest = null;
            HttpWebResponse webResponse = null;

            try
            {
                string serverLocation = String.Format("{0}:{1}/SimpleAuthWebService/SimpleAuth.asmx", m_URL, m_PortNumber);
                webRequest = (HttpWebRequest)WebRequest.Create(serverLocation);

                //if this call does not succeed in 10 sec we consider it to be non viable.
                webRequest.Timeout = 10000;

                //Make call and get response.
                webResponse = (HttpWebResponse)webRequest.GetResponse();

                if (HttpStatusCode.OK == webResponse.StatusCode)
                {
                    retVal = true;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("CheckURLConnectivity: {0}", retVal);
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("CheckURLConnectivity: {0}", e);
                }
            }
            finally
            {
                // Guarantee the shutting down of the connection
                if (webResponse != null)
                {
                    webResponse.Close();
                }
            }

            return retVal;
        }

        /// <summary>
        /// Opens the admin API connection the same way CheckConnectivity does, then fills the three
        /// result lists in turn. An exception partway is logged rather than thrown and leaves the
        /// lists filled up to that point.
        /// </summary>
        private void GetAvailableWsusSettings()
        {
            IUpdateServer wsusServer = null;
            try
            {
                int PortNo = -1;

                // Uses the same port rule as CheckConnectivity. If the parse fails, no
                // products, classifications or languages are collected.
                if (Int32.TryParse(m_PortNumber, out PortNo))
                {
                    wsusServer = AdminProxy.GetUpdateServer(m_URL.Replace("http://", ""), false, PortNo);
                    // Products are collected first, so a failure here skips classifications and
                    // languages for this scan.
                    DisplayCategories(wsusServer.GetRootUpdateCategories());
                    GetAvailableProductClassifications(wsusServer);
                    GetAvailableLanguages(wsusServer);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("GetAvailableWsusSettings: Failed: {0}", e);
                }
            }
        }

        #region Discover products
        /// <summary>
        /// Walks the category tree depth-first: each company, product family or product category is
        /// added before its subcategories are visited. Recursion stops at categories that prohibit
        /// subcategories. Categories of other types are not added, but their children are still
        /// visited.
        /// </summary>
        private void DisplayCategories(UpdateCategoryCollection categories)
        {
            foreach (IUpdateCategory category in categories)
            {
                if (category.Type == UpdateCategoryType.Company)
                {
                    AddToProductList(category, true);
                }
                else if (category.Type == UpdateCategoryType.ProductFamily)
                {
                    AddToProductList(category);
                }
                else if (category.Type == UpdateCategoryType.Product)
                {
                    AddToProductList(category);
                }
                if (!category.ProhibitsSubcategories)
                {
                    DisplayCategories(category.GetSubcategories());
                }
            }
        }
        private void AddToProductList(IUpdateCategory ProdCategory, Boolean company)
        {
            //we need to address the specific product family as standalone product.
            // Company categories are taken as top-level entries and get a null parent. Product
            // families and products take the Id of their parent category, so the inventory can
            // rebuild the tree.
            String ParentGUID = !company ? ProdCategory.GetParentUpdateCategory().Id.ToString() : null;
            // Ids are stored as Guid strings, and the category title becomes the product name.
            WsusProduct thisProd = new WsusProduct(ParentGUID, ProdCategory.Id.ToString(), ProdCategory.Title);
            productList.Add(thisProd);
        }
        /// <summary>
        /// Shorthand for a non-company category, which records its parent's id.
        /// </summary>
        private void AddToProductList(IUpdateCategory category)
        {
            AddToProductList(category, false);
        }
        #endregion

        #region Classification discovery

        /// <summary>
        /// Copies each classification's id and title from the server into patchClassifications,
        /// skipping the single id checked below.
        /// </summary>
        private void GetAvailableProductClassifications(IUpdateServer server)
        {
            UpdateClassificationCollection ClassCollection = server.GetUpdateClassifications();

            foreach (IUpdateClassification classification in ClassCollection)
            {
                if (classification.Id.ToString().Equals("5c9376ab-8ce6-464a-b136-22113dd69801"))
                { //Hard-coding exception: essentially specifying that we don't want to report on "updates for which no category havs been specified."
                    //http://msdn.microsoft.com/en-us/library/microsoft.updateservices.administration.updateclassification_members(VS.85).aspx
                    continue;
                }
                WsusPatchClassification thisclass = new WsusPatchClassification();
                thisclass.ClassificationGUID = classification.Id.ToString();
                thisclass.ClassificationName = classification.Title;
                patchClassifications.Add(thisclass);
            }
        }

        #endregion

        #region Language discovery

        /// <summary>
        /// Keeps only those of the server's configured update languages that name a known .NET
        /// culture, and labels each with that culture's English name.
        /// </summary>
        private void GetAvailableLanguages(IUpdateServer server)
        {
            IUpdateServerConfiguration configuration = server.GetConfiguration();

            StringCollection languages = configuration.SupportedUpdateLanguages;
            // Maps lower-cased culture name to English name, so the server's codes match
            // regardless of case; "EN" and "en" both find the entry for "en".
            Dictionary<String, String> langs = new Dictionary<string, string>();

            // AllCultures includes neutral and specific cultures, so both bare language codes and
            // regional codes can match.
            CultureInfo[] cults = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.AllCultures);
            foreach (System.Globalization.CultureInfo culture in cults)
            {
                langs.Add(culture.Name.ToLower(), culture.EnglishName);
            }

            foreach (String lang in languages)
            {
                // Codes containing "-nec" are skipped, and codes with no matching culture are
                // dropped; the code keeps its original casing in LanguageISO.
                if (!lang.ToLower().Contains("-nec") && langs.ContainsKey(lang.ToLower()))
                {
                    WsusPatchLanguage thisLang = new WsusPatchLanguage();
                    thisLang.LanguageISO = lang;
                    thisLang.LanguageName = langs[lang.ToLower()];
                    patchLanguages.Add(thisLang);
                }
            }
        }
        #endregion

        #region OverRides
        /// <summary>
        /// Runs a fresh scan and converts its results into CIM tables. The server table comes
        /// first, followed by products, classifications and languages when present; if no server
        /// config was found, four empty tables are added instead. Exceptions are logged and the
        /// tables built so far are returned, and the result lists are cleared on every path.
        /// </summary>
        public override T_CimHolder GetAssetDiscoData()
        {
            logger.DebugFormat("PopulateWsusConfigInfo started");
            List<T_CimData> retVal = new List<T_CimData>();

            try
            {
                this.ScanWSUS();

                #region WSUS Server Configuration Details
                // A non-empty config means the services are running, the registry has a version
                // and the site address resolved; version support and connectivity affect only the
                // lists below.
                if (this.WsusServerConfig.Count > 0)
                {
                    logger.Info("PopulateWsusConfigInfo : WSUS config found");

                    Dictionary<string, string> ConfigData = new Dictionary<string, string>();
                    // These literal keys must stay equal to the ones ScanWSUS adds, or the lookup
                    // throws KeyNotFoundException and an empty table list is returned.
                    CimHelper.AddDataValue(ConfigData, WSUSServerkeys.FIELD_URL, this.WsusServerConfig["URL"]);
                    CimHelper.AddDataValue(ConfigData, WSUSServerkeys.FIELD_PORT, this.WsusServerConfig["Port"]);
                    CimHelper.AddDataValue(ConfigData, WSUSServerkeys.FIELD_VERSION, this.WsusServerConfig["Version"]);
                    CimHelper.AddDataValue(ConfigData, WSUSServerkeys.FIELD_IS_VERSION_SUPPORTED, this.WsusServerConfig["versionsupportedbyagent"]);

                    CimHelper.AddCimDataTable(retVal, WSUSServerkeys.SERVER_CONFIG_TABLE_NAME,
                        WSUSServerkeys.SERVER_CONFIG_FIELDS, WSUSServerkeys.SERVER_CONFIG_KEYS, ConfigData);
                    #endregion

                    #region WSUS products
                    // The products table is added only when at least one category was collected,
                    // so an unsupported or unreachable server leaves it out.
                    if (productList.Count > 0)
                    {
                        List<Dictionary<string, string>> productsData = new List<Dictionary<string, string>>();

                        foreach (WsusProduct prod in productList)
                        {
                            Dictionary<string, string> wsusProduct = new Dictionary<string, string>();

                            // Company rows pass a null parent id.
                            CimHelper.AddDataValue(wsusProduct, WSUSServerkeys.PARENT_ID, prod.ParentProductID);
                            CimHelper.AddDataValue(wsusProduct, WSUSServerkeys.PRODUCT_ID, prod.ProductID);
                            CimHelper.AddDataValue(wsusProduct, WSUSServerkeys.PRODUCT_NAME, prod.ProductName);
                            productsData.Add(wsusProduct);
                        }

                        CimHelper.AddCimDataTable(retVal, WSUSServerkeys.PRODUCTS_TABLE_NAME,
                            WSUSServerkeys.PRODUCTS_FIELDS, WSUSServerkeys.PRODUCTS_KEYS, productsData.ToArray());
                    }
                    #endregion

                    #region WSUS Patch classifications
                    // The classifications table, and the languages table nested inside this block,
                    // are emitted only when classifications were found, so languages are not
                    // reported for a server with none.
                    if (patchClassifications.Count > 0)
                    {
                        List<Dictionary<string, string>> classData = new List<Dictionary<string, string>>();

                        foreach (WsusPatchClassification pc in patchClassifications)
                        {
                            Dictionary<string, string> patchClass = new Dictionary<string, string>();

                            CimHelper.AddDataValue(patchClass, WSUSServerkeys.CLASSIFICATION_ID, pc.ClassificationGUID);
                            CimHelper.AddDataValue(patchClass, WSUSServerkeys.CLASSIFICATION_NAME, pc.ClassificationName);

                            classData.Add(patchClass);
                        }

                        CimHelper.AddCimDataTable(retVal, WSUSServerkeys.CLASSIFICATIONS_TABLE_NAME,
                            WSUSServerkeys.CLASSIFICATION_FIELDS, WSUSServerkeys.CLASSIFICATION_KEYS, classData.ToArray());
                    #endregion

                        #region WSUS available Languages

                        // Language rows are built even when patchLanguages is empty; in that case
                        // an empty array is passed for the table.
                        List<Dictionary<string, string>> langData = new List<Dictionary<string, string>>();

                        foreach (WsusPatchLanguage lang in patchLanguages)
                        {
                            Dictionary<string, string> patchLang = new Dictionary<string, string>();

                            CimHelper.AddDataValue(patchLang, WSUSServerkeys.LANGUAGE_ID, lang.LanguageISO);
                            CimHelper.AddDataValue(patchLang, WSUSServerkeys.LANGUAGE_NAME, lang.LanguageName);

                            langData.Add(patchLang);
                        }

                        CimHelper.AddCimDataTable(retVal, WSUSServerkeys.LANGUAGES_TABLE_NAME,
                            WSUSServerkeys.LANGUAGE_FIELDS, WSUSServerkeys.LANGUAGE_KEYS, langData.ToArray());
                    }
                    #endregion
                }
                else
                {
                    logger.Info("PopulateWsusConfigInfo: Sending empty WSUS config");
                    // With no server config, each of the four tables is still added with an empty
                    // data dictionary, so all four table names appear in the result.
                    CimHelper.AddCimDataTable(retVal, WSUSServerkeys.SERVER_CONFIG_TABLE_NAME, WSUSServerkeys.SERVER_CONFIG_FIELDS, WSUSServerkeys.SERVER_CONFIG_KEYS, new Dictionary<string, string>());
                    CimHelper.AddCimDataTable(retVal, WSUSServerkeys.PRODUCTS_TABLE_NAME, WSUSServerkeys.PRODUCTS_FIELDS, WSUSServerkeys.PRODUCTS_KEYS, new Dictionary<string, string>());
                    CimHelper.AddCimDataTable(retVal, WSUSServerkeys.CLASSIFICATIONS_TABLE_NAME, WSUSServerkeys.CLASSIFICATION_FIELDS, WSUSServerkeys.CLASSIFICATION_KEYS, new Dictionary<string, string>());
                    CimHelper.AddCimDataTable(retVal, WSUSServerkeys.LANGUAGES_TABLE_NAME, WSUSServerkeys.LANGUAGE_FIELDS, WSUSServerkeys.LANGUAGE_KEYS, new Dictionary<string, string>());
                }

            }
            catch (Exception e)
            {
                logger.ErrorFormat("PopulateWsusConfigInfo exception {0}", e.ToString());
            }
            logger.DebugFormat("PopulateWsusConfigInfo ended");
            // Clearing runs after the catch as well, so a failed scan leaves no entries for the
            // next call on the shared instance.
            ObjectCleanup();
            return new T_CimHolder(retVal.ToArray());
        }

        private void ObjectCleanup()
        {
            this.productList.Clear();
            this.patchClassifications.Clear();
            this.patchLanguages.Clear();
        }
        #endregion

        #region Local test harness
        /// <summary>
        /// Runs the detection steps in order and stops at the first failure: services, then
        /// registry, then site address, then version support, then admin connectivity. The server
        /// config is filled once the registry and address steps pass. Products, classifications and
        /// languages are collected only when every step passes.
        /// </summary>
        private void ScanWSUS()
        {
            // Recreated before any check, so a scan that stops early leaves an empty config rather
            // than the previous one.
            this.WsusServerConfig = new Dictionary<string, string>();
            if (!CheckServices())
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("ScanWSUS: {0}", "Service(s) not running - skip asset data.");
                }
                return;
            }
            //read reg keys for website index and hence obtain the ip of the machine if website is set
            if (ReadRegKeys() && (GetWebSiteIP() == true))
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("ScanWSUS: {0}", this.WsusServerConfig.Count);
                }

                //update some of the properties here
                WsusServerConfig.Add("Version", m_Version);
                WsusServerConfig.Add("Port", m_PortNumber);
                WsusServerConfig.Add("URL", m_URL);
                // The supported flag is stored as the text "1" or "0" rather than as a boolean.
                WsusServerConfig.Add("versionsupportedbyagent", m_ISVersionSupported ? "1" : "0");

                //Verify the version is supported
                if (m_ISVersionSupported)
                {
                    if (CheckConnectivity()) //if false, output empty list in the prop doc
                    {
                        GetAvailableWsusSettings();
                    }
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("ScanWSUS: {0}", "Version not supported");
                    }
                }
            }
        }

        /// <summary>
        /// Records the local Windows Update client id under "guid" only when the agent has a WSUS
        /// server configured and the id read from the registry equals the appliance id. The
        /// appliance id is formatted in its hyphenated "g" form, and the comparison is
        /// case-sensitive.
        /// </summary>
        private void ScanWUASettings()
        {
            //Scan for WUA GUID here
            this.WUAConfig = new Dictionary<string, string>();
            if (!String.IsNullOrEmpty(WUAConfigData.Instance.WUServer))
            {
                String susClientId = RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKLM, SUS_CLIENT_ID_HIVE, SUS_CLIENT_ID_KEY);

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0}\\susClientId = {1} ApplianceID = {2}", SUS_CLIENT_ID_HIVE, susClientId, ApplianceConfig.Instance.ApplianceID.ToString("g"));
                }

                if (!String.IsNullOrEmpty(susClientId) && susClientId.Equals(ApplianceConfig.Instance.ApplianceID.ToString("g")))
                {
                    this.WUAConfig.Add("guid", susClientId);
                }
            }
        }

        /// <summary>
        /// Debug entry point: runs one scan and writes the server config, classifications,
        /// languages and products as text lines to WsusDiscoveryDebug.log in the working directory.
        /// It does not build CIM tables or clear the lists.
        /// </summary>
        static void Main()
        {
            WsusScanner scanner = new WsusScanner();
            scanner.ScanWSUS();

            List<string> output = new List<string>();

            #region WSUS Server Configuration Details

            output.Add("========ServerConfig Configuration===========");

            foreach (string k in scanner.WsusServerConfig.Keys)
            {
                output.Add(k + " = " + scanner.WsusServerConfig[k]);
            }

            output.Add("========End ServerConfig Configuration===========");
            #endregion

            #region WSUS Patch classifications

            output.Add("========WsusPatchClassification List===========");

            foreach (WsusPatchClassification pc in scanner.patchClassifications)
            {
                // Each classification becomes one line of the form "ClassificationID = <id>,
                // ClassificationName = <title>".
                output.Add("ClassificationID = " + pc.ClassificationGUID +
                    ", ClassificationName = " + pc.ClassificationName);
            }

            output.Add("========End WsusPatchClassification List===========");
            #endregion

            #region WSUS available Languages

            output.Add("========WsusPatchLanguage List===========");

            foreach (WsusPatchLanguage lang in scanner.patchLanguages)
            {
                output.Add("LanguageID = " + lang.LanguageISO +
                    ", LanguageName = " + lang.LanguageName);
            }

            output.Add("========End WsusPatchLanguage List===========");
            #endregion

            #region WSUS products

            output.Add("========Product List===========");
            foreach (WsusProduct product in scanner.productList)
            {
                output.Add("ParentID = " + product.ParentProductID +
                    ", ProductID = " + product.ProductID + ", Productname = " + product.ProductName);
            }
            output.Add("========End Product List===========");
            #endregion

            // WriteAllLines replaces any existing file of that name.
            File.WriteAllLines("WsusDiscoveryDebug.log", output.ToArray());
        }
        #endregion
    }
    /// <summary>
    /// One product category row; ParentProductID is null for company entries and holds the parent
    /// category id otherwise.
    /// </summary>
    public class WsusProduct
    {
        private String parentProductID;
        private String productName;
        private String productID;

        public String ParentProductID
        {
            get { return parentProductID; }
            set { parentProductID = value; }
        }
        public String ProductName
        {
            get { return productName; }
            set { productName = value; }
        }
        public String ProductID
        {
            get { return productID; }
            set { productID = value; }
        }

        public WsusProduct(String ParentGUID, String ProductGUID, String ProdName)
        {
            this.parentProductID = ParentGUID;
            this.productName = ProdName;
            this.productID = ProductGUID;
        }
    }

    /// <summary>
    /// A server update language: its code as the server reports it, and the matching culture's
    /// English name.
    /// </summary>
    public class WsusPatchLanguage
    {
        public String LanguageISO;
        public String LanguageName;
    }
    /// <summary>
    /// A classification id as a Guid string, with its title.
    /// </summary>
    public class WsusPatchClassification
    {
        public String ClassificationGUID;
        public String ClassificationName;
    }
}
