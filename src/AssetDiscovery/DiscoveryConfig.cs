using System;
using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>
    /// Discovery state kept across runs in DiscoveryConfig.txt (key=value lines) beside the
    /// assembly: read once, written by Save.
    /// </summary>
    public class DiscoveryConfig
    {
        private static readonly string SettingsFile = Path.Combine(Path.GetDirectoryName(typeof(DiscoveryConfig).Assembly.Location), "DiscoveryConfig.txt");
        private static readonly DiscoveryConfig _Instance = new DiscoveryConfig();

        public string LoggedInUserName { get; set; }
        public string LoggedInUserDomain { get; set; }
        public bool UserLoggedIn { get; set; }
        public string AsigraDLL { get; set; }
        public string WSUSVersionsSupported { get; set; }

        public static DiscoveryConfig Instance { get { return _Instance; } }

        private DiscoveryConfig()
        {
            Dictionary<string, string> settings = Utility.ReadSettings(SettingsFile);
            string value;
            LoggedInUserName = settings.TryGetValue("LoggedInUserName", out value) ? value : "";
            LoggedInUserDomain = settings.TryGetValue("LoggedInUserDomain", out value) ? value : "";
            UserLoggedIn = settings.TryGetValue("UserLoggedIn", out value) && bool.Parse(value);
            AsigraDLL = settings.TryGetValue("AsigraDLL", out value) ? value : "";
            WSUSVersionsSupported = settings.TryGetValue("WSUSVersionsSupported", out value) ? value : "";
        }

        public void Save()
        {
            lock (this)
            {
                File.WriteAllLines(SettingsFile, new string[] {
                    "LoggedInUserName=" + LoggedInUserName,
                    "LoggedInUserDomain=" + LoggedInUserDomain,
                    "UserLoggedIn=" + UserLoggedIn,
                    "AsigraDLL=" + AsigraDLL,
                    "WSUSVersionsSupported=" + WSUSVersionsSupported });
            }
        }
    }
}
