using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The appliance's central settings, read from ApplianceConfig.txt (key=value lines) beside
    /// the assembly. Instance reads the file again whenever it has changed, so a new setting
    /// applies to the next scan without a restart.
    /// </summary>
    public class ApplianceConfig
    {
        private static readonly string SettingsFile = Path.Combine(Path.GetDirectoryName(typeof(ApplianceConfig).Assembly.Location), "ApplianceConfig.txt");
        private static readonly object _Lock = new object();
        private static ApplianceConfig _Instance;
        private static DateTime _LoadedWriteTime;

        public bool DisableLastLoginDataCollection { get; private set; }
        public Guid ApplianceID { get; private set; }

        public static ApplianceConfig Instance
        {
            get
            {
                lock (_Lock)
                {
                    DateTime writeTime = File.Exists(SettingsFile) ? File.GetLastWriteTimeUtc(SettingsFile) : DateTime.MinValue;
                    if (_Instance == null || writeTime != _LoadedWriteTime)
                    {
                        Dictionary<string, string> settings = Utility.ReadSettings(SettingsFile);
                        string value;
                        _Instance = new ApplianceConfig();
                        _Instance.DisableLastLoginDataCollection = settings.TryGetValue("DisableLastLoginDataCollection", out value) && bool.Parse(value);
                        _Instance.ApplianceID = settings.TryGetValue("ApplianceID", out value) ? new Guid(value) : Guid.Empty;
                        _LoadedWriteTime = writeTime;
                    }
                    return _Instance;
                }
            }
        }
    }
}
