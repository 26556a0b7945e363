using dradaria.agent.framework.util;

namespace WUAManager
{
    /// <summary>
    /// The Windows Update client's policy settings.
    /// </summary>
    public class WUAConfigData
    {
        private static readonly WUAConfigData _Instance = new WUAConfigData();

        public static WUAConfigData Instance { get { return _Instance; } }

        /// <summary>
        /// The update server the client is pointed at, or null when none is set.
        /// </summary>
        public string WUServer
        {
            get { return RegistryUtil.ReadRegKey64(RegistryUtil.Hive.HKLM, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "WUServer"); }
        }
    }
}
