/*
 * Collects backup-job inventory for the asset scanner from the task's ASSET_DISCO_PROPERTY table,
 * running up to two independent discoveries chosen by boolean flags in that table. The first loads
 * the DS-Client API assembly by reflection, connects, reads each backup set and logs out. The
 * second calls CreateBackupExecUser and then BackupExecDiscovery against a local SQL instance.
 * Both append "BackupJob" and, when jobs were found, "BackupDiscoConfig" tables to one shared
 * hwData list, and the shared error string gathers failures from each branch. NABackupBuilder
 * creates the collector, and the finally block fills the returned T_CimHolder so partial results
 * travel with any error.
 */
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.IO;
using System.Collections;
using System.Reflection;

using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.libraries;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;

using Microsoft.Win32;

namespace dradaria.agent.framework.localAssetScanner
{
	/// <summary>
	/// Collector registered as the BACKUP type; its constructor is private, so code outside the
	/// class obtains instances through the nested NABackupBuilder.
	/// </summary>
	public class NABackup : BaseAssetCollector
	{
		#region Fields

		/// <summary>
		/// Request DTO captured at construction; its task parameters are only read inside
		/// GetAssetDiscoData, so a failure there surfaces during collection rather than
		/// construction.
		/// </summary>
		private DTORequest _TaskParams;
		#endregion

		#region Construction

		/// <summary>
		/// Tags the base collector with the BACKUP type, the same value
		/// NABackupBuilder.CollectorType reports.
		/// </summary>
		private NABackup(DTORequest taskParameters) : base(AssetDiscoFactory.AssetCollectorType.BACKUP)
		{
			_TaskParams = taskParameters;
		}
		#endregion

		#region Functions

        /// <summary>
        /// Populate Backup jobs - Asigra
        /// </summary>
        /// <returns></returns>
        public override T_CimHolder GetAssetDiscoData()
		{
            // Stays null if retrieval fails, which sends control to the final warning branch so
            // that neither discovery runs.
            Hashtable taskParam = null;
            // Accumulates messages across both discoveries and is copied to holder.ErrorMessage at
            // the end; for example, a logon failure followed by a failing second branch yields
            // "Asigra: Logon failure...|||||BackupExec:|||||..." with the converted second
            // message.
            String error = String.Empty;
            // Single list of CIM tables shared by both discoveries; the finally block turns it
            // into the holder's array.
            List<dradaria.agent.framework.serverproxy.T_CimData> hwData =
				new List<dradaria.agent.framework.serverproxy.T_CimData>();
            T_CimHolder holder = new T_CimHolder();
            AgentLog logger = AgentLog.GetLogger(AgentLog.LoggerType.LOCALASSETSCANNER);
            // Message returned by CreateBackupExecUser; it is always logged at the end but joins
            // error only when no CIM data was gathered.
            String configChangeError = String.Empty;
            try
            {
                logger.DebugFormat("PopulateBackupInfo started");
                // Has its own catch so the exception is logged and the method carries on,
                // returning an empty holder whose ErrorMessage is set.
                try
                {
                    taskParam = _TaskParams.getTaskParameter();
                }
                catch (Exception ex)
                {
                    error = String.Format("PopulateBackupInfo: Could not retrieve task parameters. Exception: {0}", ex.ToString());
                    NALocalAssetScanner.logger.Error(error);
                }

                // The cast below assumes the ASSET_DISCO_PROPERTY entry is a Hashtable.
                if (taskParam != null && taskParam.Contains(Keys.ASSET_DISCO_PROPERTY))
				{
					Hashtable config = (Hashtable) taskParam [Keys.ASSET_DISCO_PROPERTY];

					// bool.Parse accepts only "true" or "false" in any letter case; any other
					// value throws here, outside the inner try, so the exception leaves
					// GetAssetDiscoData after the finally block has set the holder.
					if (config.Contains (Keys.ASSET_DISCO_ASIGRA) && bool.Parse (config [Keys.ASSET_DISCO_ASIGRA].ToString())) 
						{
						try
						{
							if (logger.IsDebugEnabled)
							{
								logger.Debug("PopulateBackupInfo: Performing Asigra discovery.");
							}

							string targetURI = string.Empty;
							string port = string.Empty;
							string username = string.Empty;
							string password = string.Empty;
							List<Dictionary<string, string>> jobList = new List<Dictionary<string, string>>();

							if (logger.IsDebugEnabled)
							{
								logger.Debug("PopulateBackupInfo: Processing task parameters.");
							}

							// When no URI is given the host falls back to
							// NALocalAssetScanner.LOCALHOST; targetURI is only used for the second
							// connection attempt and in the config row.
							if (config.Contains(Keys.ASIGRA_DISCO_URI)) 
							{
								targetURI = (string) config[Keys.ASIGRA_DISCO_URI];

								if (logger.IsDebugEnabled)
								{
									logger.DebugFormat("PopulateBackupInfo: XATARGET_URI: {0}", targetURI);
								}
							}
							else
							{
								targetURI = NALocalAssetScanner.LOCALHOST;
							}

							if (config.Contains(Keys.ASIGRA_DISCO_PORT)) 
							{
								port = (string) config[Keys.ASIGRA_DISCO_PORT];

								if (logger.IsDebugEnabled)
								{
									logger.DebugFormat("PopulateBackupInfo: XAPORT: {0}", port);
								}
							}

							// Credentials arrive Base64-encoded and are decoded as UTF-8 here;
							// they are re-encoded with XMPPHelper.base64Encode when written into
							// the BackupDiscoConfig row.
							if (config.Contains(Keys.ASIGRA_DISCO_USERNAME)) 
							{
								username = Utility.Base64DecodeUTF8((string) config[Keys.ASIGRA_DISCO_USERNAME]);

								if (logger.IsDebugEnabled)
								{
									logger.DebugFormat("PopulateBackupInfo: XAUSERNAME: {0}", username);
								}
							}

							if (config.Contains(Keys.ASIGRA_DISCO_PASSWORD)) 
							{
								password = Utility.Base64DecodeUTF8((string)config[Keys.ASIGRA_DISCO_PASSWORD]);

								if (logger.IsDebugEnabled)
								{
									logger.DebugFormat("PopulateBackupInfo: XAPASSWORD received");
								}
							}

							// Checked in the order URI, port, username, password, so the first
							// missing value decides which message code is thrown; the catch at the
							// end of this branch turns it into error before any service check or
							// connection.
							if (String.IsNullOrEmpty(targetURI))
							{
								throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_MIS_003", 2));
							}

							if (String.IsNullOrEmpty(port))
							{
								throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_MIS_002", 2));
							}

							if (String.IsNullOrEmpty(username))
							{
								throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_042", 2));
							}

							if (String.IsNullOrEmpty(password))
							{
								throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_033", 2));
							}

							// Service presence and then running state are checked before loading
							// the API; each failing check throws a plain Exception whose message
							// becomes error.
							if (ServiceUtil.ServiceExists ("DS-Client")) 
							{
								if (logger.IsDebugEnabled)
								{
									logger.Debug("PopulateBackupInfo: DS-Client service found.");
								}

								if (ServiceUtil.IsRunning ("DS-Client")) 
								{
									if (logger.IsDebugEnabled)
									{
										logger.Debug("PopulateBackupInfo: DS-Client service running.");
									}

									#region "Load API DLLs"
									// Declared outside the try so the later regions can use the
									// loaded assembly, for example to resolve the EActivityType
									// enum.
									string asigraDLL = string.Empty;
									Assembly asigra = null;
									Object api = null;
									Type apiFactory = null;

									try
									{
										if (logger.IsDebugEnabled)
										{
											logger.Debug("PopulateBackupInfo: Loading AsigraDSClientApi.dll...");
										}

										// Search default location for API DLLs. If not found, search same folder as nAgent's EXE.

										// First, search default location
										asigraDLL = string.Empty;
										try
										{
											// OpenSubKey returns null for a missing key and
											// GetValue returns null for a missing value; either
											// makes this line throw, and the catch turns it into
											// an empty path.
											using (RegistryKey backupRegKey = Registry.LocalMachine.OpenSubKey(RegistryConstants.ASIGRA_DLL_REGISTRY_KEY))
											{
												asigraDLL = backupRegKey.GetValue("AsigraDLL").ToString();
											}
										}
										catch (Exception)
										{
											asigraDLL = string.Empty;
										}

										// The fallback path is not checked for existence; if the
										// file is absent there, LoadFile throws
										// FileNotFoundException, which is an IOException and lands
										// in the first handler below.
										if ((string.IsNullOrEmpty (asigraDLL)) || (!File.Exists (asigraDLL))) 
										{
											// We couldn't find the API DLLs on the default location.
											// We'll search the same folder as nAgent's executable.
											string defaultFolder = AppDomain.CurrentDomain.BaseDirectory;

											if (logger.IsDebugEnabled)
											{
												logger.DebugFormat ("PopulateBackupInfo: API DLLs not found at {0}. Defaulting to {1}.", asigraDLL, defaultFolder);
											}

											asigraDLL = Path.Combine (defaultFolder, "AsigraDSClientApi.dll");
										}

										asigra = Assembly.LoadFile (asigraDLL);

										// Type.GetType(string) returns null rather than throwing
										// when the name is absent; the CreateConnection calls
										// below would then fail and end in the connection error
										// message.
										apiFactory = asigra.GetType ("AsigraDSClientApi.ApiFactory");

										if (logger.IsDebugEnabled)
										{
											logger.DebugFormat ("PopulateBackupInfo: API DLLs found at {0}", asigraDLL);
										}

										// The resolved path is persisted through DiscoveryConfig
										// only after the assembly has loaded.
										DiscoveryConfig.Instance.AsigraDLL = asigraDLL;
										DiscoveryConfig.Instance.Save ();
									}
									catch (IOException)
									{
										// Handler order matters because IOException and
										// BadImageFormatException are more specific than
										// Exception; BadImageFormatException comes from an
										// assembly built for a different processor architecture
										// than the running process.
										error = String.Format ("Could not access DS-Client API DLLs {0}. Please check that they are in the correct folder.", asigraDLL);

										if (logger.IsErrorEnabled)
										{
											logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
										}

										throw new Exception (error);
									}
									catch (System.BadImageFormatException)
									{
										error = "Incorrect DLL version. Please use the DLL corresponding to the correct bit version of your CPU.";

										if (logger.IsErrorEnabled)
										{
											logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
										}

										throw new Exception (error);
									}
									catch (Exception)
									{
										error = String.Format ("Error loading API DLLs from {0}.", asigraDLL);

										if (logger.IsErrorEnabled)
										{
											logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
										}

										throw new Exception (error);
									}
									#endregion

									#region "Create connection to DS-Client"
									try
									{
										if (logger.IsDebugEnabled)
										{
											logger.Debug ("PopulateBackupInfo: Attempting to connect to DS-Client.");
										}

										// Try to connect to DSClient on the localhost using the provided parameters.
										// Be sure to use https by default.
										string connectionURI = String.Format("https://localhost:{0}/api", port);

										api = apiFactory.InvokeMember ("CreateConnection", BindingFlags.InvokeMethod, null, apiFactory,
											new object[] {
												connectionURI,
												"1.0",
												username,
												password
											});

										if (logger.IsDebugEnabled)
										{
											logger.Debug ("PopulateBackupInfo: Connection to DS-Client established.");
										}
									}
									catch (Exception ex)
									{
										// Reflection wraps the callee's exception in
										// TargetInvocationException, so the logon check reads
										// InnerException; a logon failure ends the branch at once,
										// because the retry below would send the same credentials.
										if (ex.InnerException != null && ex.InnerException.Message.Contains ("Logon failure"))
										{
											error = "Logon failure: unknown user name or bad password.";
											if (logger.IsErrorEnabled)
											{
												logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
											}

											throw new Exception (error);
										}

										// There was a problem connecting to DS-Client on the localhost.
										try
										{
											// Try to connect to DSClient using the provided URI instead of the localhost.
											// Be sure to use https by default.
											string connectionURI = String.Format ("https://{0}:{1}/api", targetURI, port);

											api = apiFactory.InvokeMember ("CreateConnection", BindingFlags.InvokeMethod, null, apiFactory,
												new object[] {
													connectionURI,
													"1.0",
													username,
													password
												});
										}
										catch (Exception ex2)
										{
											if (ex2.InnerException != null && ex2.InnerException.Message.Contains ("Logon failure"))
											{
												error = "Logon failure: unknown user name or bad password.";
											}
											else
											{
												error = "Could not establish connection with DS-Client. The listening IP or port may be misconfigured.";
											}

											if (logger.IsErrorEnabled)
											{
												logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
											}

											throw new Exception (error);
										}
									}
									#endregion

                                    try
                                    {
                                        #region "Retrieve information from DS-Client"
                                        // After creating the IApi object, we can do stuff with it.
                                        // In our case, we want to retrieve the backup sets.
                                        Object[] backupSets = null;

                                        // Null entries in the returned array are skipped below, so
                                        // fewer dictionaries than array slots can be produced.
                                        backupSets = (Object[])ReflectionHelper.InvokeMember (api, "backup_sets");

                                        Object backupSet = null;
                                        Dictionary<string, string> backupSetInfo = null;

                                        for (int i = 0; i < backupSets.Length; i++)
                                        {
                                            if (backupSets [i] != null)
                                            {
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.DebugFormat ("PopulateBackupInfo: Retrieving info for backup set {0}.", i);
                                                }

                                                // Retrieve backup set's information
                                                backupSetInfo = new Dictionary<string, string> ();

                                                backupSet = backupSets [i];

                                                // ID, name, computer name and data type are read
                                                // without a local catch; an exception in any of them
                                                // jumps to the ApiError handler, and no BackupJob
                                                // rows are produced for any set.
                                                string info = ReflectionHelper.InvokeMember(backupSet, "getID").ToString();
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.DebugFormat ("PopulateBackupInfo: Backup Set ID: {0}", info);
                                                }
                                                // These key names must match the ones read in the
                                                // conversion loop further down.
                                                backupSetInfo.Add ("JobGuid", info);

                                                info = ReflectionHelper.InvokeMember(backupSet, "getName").ToString();
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.DebugFormat ("PopulateBackupInfo: Backup Job Name: {0}", info);
                                                }
                                                backupSetInfo.Add ("JobName", info);

                                                info = ReflectionHelper.InvokeMember(backupSet, "getComputerName").ToString();
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.DebugFormat ("PopulateBackupInfo: Backed Up Device: {0}", info);
                                                }
                                                backupSetInfo.Add ("DeviceName", info);

                                                // Retrieve backup set's data type info
                                                Object backupSetDataType = ReflectionHelper.InvokeMember(backupSet, "getDataType");
                                                // BackupEnumType.GetDescription turns the API's
                                                // data-type value into the SetDesc text.
                                                info = BackupEnumType.GetDescription(backupSetDataType);
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.DebugFormat ("PopulateBackupInfo: Backup Data Type: {0}", info);
                                                }
                                                backupSetInfo.Add ("SetDesc", info);

                                                // Retrieve backup set's last backup start time info
                                                try
                                                {
                                                    // The last-backup time is optional: the enum type is
                                                    // resolved from the loaded assembly, and any failure
                                                    // here is only logged, leaving JobSchedule out of
                                                    // this set's dictionary.
                                                    Object actType = Enum.Parse(asigra.GetType("AsigraDSClientApi.EActivityType"), "EActivityType__Backup");
                                                    Object activity = ReflectionHelper.InvokeMember (backupSet, "getLastActivityOfType", BindingFlags.InvokeMethod, new Object[] { actType });

                                                    int startTimeUnix = 0;
                                                    // start_time is read as a field through
                                                    // BindingFlags.GetField and parsed from its string
                                                    // form as Unix time; a value outside the Int32 range
                                                    // makes Int32.Parse throw, which falls into the
                                                    // catch below.
                                                    startTimeUnix = Int32.Parse (ReflectionHelper.InvokeMember(activity, "start_time", BindingFlags.GetField).ToString ());

                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.DebugFormat ("PopulateBackupInfo: Last Backup Start Time (Unix): {0}", startTimeUnix);
                                                    }

                                                    // Utility.UnixTimeToDateTime does the conversion,
                                                    // and the fixed "yyyy-MM-dd HH:mm:ss" format gives
                                                    // the JobSchedule text.
                                                    info = Utility.UnixTimeToDateTime(startTimeUnix).ToString("yyyy-MM-dd HH:mm:ss");
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.DebugFormat ("PopulateBackupInfo: Last Backup Start Time (Date/Time): {0}", info);
                                                    }
                                                    backupSetInfo.Add ("JobSchedule", info);
                                                }
                                                catch (Exception)
                                                {
                                                    if (logger.IsDebugEnabled)
                                                    {
                                                        logger.DebugFormat ("PopulateBackupInfo: Could not get last backup time for set {0}", i);
                                                    }
                                                }

                                                jobList.Add (backupSetInfo);
                                            }
                                        }
                                        #endregion
                                    }
                                    catch (Exception ex)
                                    {
                                        // Any API error is rethrown with an "ApiError: " prefix;
                                        // the finally below still logs out first.
                                        error = "ApiError: " + ex.Message;
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
                                        }

                                        throw new Exception (error);
                                    }
                                    finally
                                    {
                                        #region "Disconnect from DS-Client"

                                        // The following must ALWAYS be done to exit the API cleanly

                                        if (api != null)
                                        {
                                            // Logout runs whenever a connection exists. After a
                                            // successful read, a logout failure leaves its text in
                                            // error, which later gets the "Asigra: " prefix and
                                            // reaches ErrorMessage. After a failed read, the catch
                                            // at the end of this branch replaces it with the
                                            // ApiError message.
                                            try
                                            {
                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.Debug ("PopulateBackupInfo: Attempting to disconnect from DS-Client.");
                                                }

                                                // Close the connection to the API
                                                ReflectionHelper.InvokeMember (api, "logout");
                                            }
                                            catch (Exception)
                                            {
                                                error = "PopulateBackupInfo: Error invoking logout process for DS-Client.";

                                                if (logger.IsErrorEnabled)
                                                {
                                                    logger.ErrorFormat (error);
                                                }
                                            }
                                        }
                                        #endregion
                                    }
								}
								else
								{
									// Reached when the service exists but is not running; the
									// branch ends here and no connection is attempted.
									error = "The DS-Client service is not started.";

									if (logger.IsErrorEnabled)
									{
										logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
									}

									throw new Exception (error);
								}
							}
							else 
							{
								error = "A DS-Client is not installed on this device.";

								if (logger.IsErrorEnabled)
								{
									logger.ErrorFormat ("PopulateBackupInfo: {0}", error);
								}

								throw new Exception (error);
							}

							// Create WMI structures
							List<Dictionary<string, string>> newList = new List<Dictionary<string, string>> ();

							// Each raw set becomes a CIM row with fixed DiscoveryType and JobType;
							// the indexer throws KeyNotFoundException for a missing required key,
							// which skips only that row, while JobSchedule goes through
							// FindDataValue because it may be absent.
							foreach (Dictionary<string, string> dict in jobList) 
							{
								try
								{
									Dictionary<string, string> newjob = new Dictionary<string, string> ();
									CimHelper.AddDataValue (newjob, "DiscoveryType", "XABackup");
									CimHelper.AddDataValue (newjob, "JobType", "XABackup");
									CimHelper.AddDataValue (newjob, "JobGuid", dict ["JobGuid"]);
									CimHelper.AddDataValue (newjob, "JobName", dict ["JobName"]);
									CimHelper.AddDataValue (newjob, "DeviceName", dict ["DeviceName"]);
									CimHelper.AddDataValue (newjob, "SetDesc", dict ["SetDesc"]);
									CimHelper.AddDataValue (newjob, "JobSchedule", CimHelper.FindDataValue (dict, "JobSchedule"));
									newList.Add (newjob);
								}
								catch (Exception ex)
								{
									error = String.Format("PopulateBackupInfo: Exception: {0}", ex.ToString());
									if (logger.IsErrorEnabled)
									{
										logger.Error(error);
									}
								}
							}

							#region "Populate CIM Structures"

							// Tables are written only when at least one backup set was read; the
							// config row records the connection settings with the credentials
							// re-encoded in Base64.
							if (jobList.Count > 0) 
							{
								//save job information under backup job and discovery information under backup discovery config
								CimHelper.AddCimDataTable (hwData, "BackupJob", BackupKeys.BACKUPSET_FIELDS, BackupKeys.BACKUPSET_KEYS, newList.ToArray ());

								try
								{
									Dictionary<string, string> configProperties = new Dictionary<string, string>();

									CimHelper.AddDataValue (configProperties, "DiscoveryType", "XABackup");
									CimHelper.AddDataValue (configProperties, "TargetURI", targetURI);
									CimHelper.AddDataValue (configProperties, "Port", port);
									CimHelper.AddDataValue (configProperties, "Account", XMPPHelper.base64Encode(username));
									CimHelper.AddDataValue (configProperties, "Password", XMPPHelper.base64Encode(password));

									CimHelper.AddCimDataTable (hwData, "BackupDiscoConfig", BackupKeys.BACKUPCONFIG_FIELDS, BackupKeys.BACKUPCONFIG_KEYS, configProperties);
								}
								catch (Exception ex)
								{
									error = String.Format("PopulateBackupInfo: Exception: {0}", ex.ToString());
									if (logger.IsErrorEnabled)
									{
										logger.Error(error);
									}
								}
							}

							#endregion
						} 
						catch (Exception ex) 
						{
							// Missing parameters, service problems, load and connection errors and
							// API errors all end here as error's text; the second discovery still
							// runs afterwards.
							error = ex.Message;
						} 
						finally
						{
							// Only non-empty errors get the "Asigra: " prefix, so a successful
							// branch leaves error empty for the final check.
							if (!String.IsNullOrEmpty (error)) 
							{
								error = String.Format ("Asigra: {0}", error);
							}
						}
					}
					else
					{
                        // The flag being absent and the flag being "false" both skip this
                        // discovery, but only the absent case logs this warning.
                        if (NALocalAssetScanner.logger.IsWarnEnabled)
						{
                            NALocalAssetScanner.logger.WarnFormat ("PopulateBackupInfo: Did not receive {0} parameter.", Keys.ASSET_DISCO_ASIGRA);
						}
					}
                    
                    #region "BackupExec Discovery"
					// Runs whether or not the first discovery succeeded, adding to the same hwData
					// and error.
					if (config.Contains (Keys.ASSET_DISCO_BACKUP_EXEC) && bool.Parse (config [Keys.ASSET_DISCO_BACKUP_EXEC].ToString ()))
					{
						if (logger.IsInfoEnabled)
						{
							logger.Info ("About to do BackupExec discovery...");
						}
						try
						{
							// Missing parameters are handled inside Utility.ExtractParameter;
							// CreateBackupExecUser runs before discovery, and its returned message
							// goes to configChangeError rather than error.
							String instance = Utility.ExtractParameter(config, Keys.EXEC_DISCO_INSTANCE);
							String execUser = Utility.Base64DecodeUTF8(Utility.ExtractParameter(config, Keys.EXEC_DISCO_ACCOUNT));
							String execPass = Utility.Base64DecodeUTF8(Utility.ExtractParameter(config, Keys.EXEC_DISCO_PASSWORD));
							String db = Utility.ExtractParameter(config, Keys.EXEC_DISCO_DB);
							String serverName = "localhost";
							configChangeError = CreateBackupExecUser.Execute(logger, serverName, execUser, execPass, instance, db);

							// The default SQL Server instance name is replaced with an empty
							// string only after CreateBackupExecUser has used it, so the discovery
							// call and the config row see the empty value.
							if(instance.Equals("MSSQLSERVER", StringComparison.OrdinalIgnoreCase))
							{
								instance = "";
							}

							List<Dictionary<string, string>> dictList = BackupExecDiscovery.DoBackupExecDiscovery(logger, instance, execUser, execPass, db, serverName);
							// The job table is added even when dictList is empty, while the config
							// row needs at least one job.
							CimHelper.AddCimDataTable(hwData, "BackupJob", BackupKeys.BACKUPSET_FIELDS, BackupKeys.BACKUPSET_KEYS, dictList.ToArray ());
							if(dictList.Count > 0)
							{
								Dictionary<String, String> configProperties = new Dictionary<string, string>();
								configProperties.Add ("DiscoveryType", "BackupExec");
								configProperties.Add ("TargetURI", serverName);
								configProperties.Add ("Instance", instance);
								configProperties.Add ("DBName", db);
								configProperties.Add("Account", XMPPHelper.base64Encode(execUser));
								configProperties.Add("Password", XMPPHelper.base64Encode(execPass));

                                CimHelper.AddCimDataTable(hwData, "BackupDiscoConfig", BackupKeys.BACKUPCONFIG_FIELDS, BackupKeys.BACKUPCONFIG_KEYS, configProperties);
							}
						}
						catch (Exception ex)
						{
							if (logger.IsErrorEnabled)
							{
								logger.ErrorFormat ("GetAssetDiscoData: {0}", ex.Message);
							}

							// Appends to any earlier message behind a "|||||BackupExec:|||||"
							// section marker, after the message is passed through
							// NLocalMsg.Get_MultilineException_String.
							error = error + "|||||BackupExec:|||||" + NLocalMsg.Get_MultilineException_String(ex.Message);
						}
					} 
					else
					{
						// As above, a "false" flag reaches here too, so this warning also covers
						// an explicitly disabled discovery.
						if (NALocalAssetScanner.logger.IsWarnEnabled)
						{
							NALocalAssetScanner.logger.WarnFormat("PopulateBackupInfo: Did not receive {0} parameter OR {0} is FALSE.", Keys.ASSET_DISCO_BACKUP_EXEC);
						}
					}
                    #endregion
                }
				else
				{
					// Without the property table neither discovery runs and the holder is returned
					// with an empty data array.
					if (NALocalAssetScanner.logger.IsWarnEnabled)
					{
						NALocalAssetScanner.logger.WarnFormat("PopulateBackupInfo: Did not receive {0} parameter.", Keys.ASSET_DISCO_PROPERTY);
					}
				}
			}
			finally
			{
				NALocalAssetScanner.logger.Info("PopulateBackupInfo ended");
				// Set before the error check so discovered tables are returned alongside any
				// error.
				holder.CimDataArray = hwData.ToArray ();

				// Check for errors
				if (!String.IsNullOrEmpty(error) || !String.IsNullOrEmpty(configChangeError))
				{
					// configChangeError is always logged but joins the returned error only when
					// hwData is empty; with one BackupJob table gathered it stays in the log, and
					// if error was empty too, ErrorMessage is set to that empty string.
					if (!string.IsNullOrEmpty(configChangeError))
					{
						if (logger.IsErrorEnabled)
						{
							logger.ErrorFormat("GetAssetDiscoData: ConfigurationUpdateMessage: {0}", configChangeError);
						}

						if (hwData.Count == 0)
						{
							error += NLocalMsg.Get_MultilineException_String(configChangeError);
						}
					}

					NALocalAssetScanner.logger.ErrorFormat("PopulateBackupInfo: {0}", error);
					holder.ErrorMessage = error;
				}
			}

			return holder;
		}
		#endregion

		#region Nested Classes

		/// <summary>
		/// Builder handed to the asset factory; it keeps the request provider and reads RequestDTO
		/// only when BuildAssetCollector is called, so each collector gets the request current at
		/// build time.
		/// </summary>
		public class NABackupBuilder : IAssetCollectorBuilder
		{
			IDTORequestProvider _RequestProvider;

			public NABackupBuilder (IDTORequestProvider dtoRequest)
			{
				_RequestProvider = dtoRequest;
			}

			#region IAssetCollectorBuilder implementation
			/// <summary>
			/// Returns the same BACKUP type the NABackup constructor passes to its base.
			/// </summary>
			public AssetDiscoFactory.AssetCollectorType CollectorType
			{
				get
				{
					return AssetDiscoFactory.AssetCollectorType.BACKUP;
				}
			}

			public IAssetCollector BuildAssetCollector ()
			{
				return new NABackup (_RequestProvider.RequestDTO);
			}
			#endregion
		}

		#endregion
	}
}
