using System;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    public static class RegistryConstants
    {
        public const string ASIGRA_DLL_REGISTRY_KEY = @"SOFTWARE\Asigra\DS-Client API";
        public const string KEY_PRODUCT_NAME = "ProductName";
        public const string KEY_PRODUCT_ID = "ProductID";
        public const string KEY_DIGITAL_ID = "DigitalProductID";
    }

    /// <summary>
    /// Reads values from the 64-bit view of the registry, whatever the bitness of the process.
    /// </summary>
    public static class RegistryUtil
    {
        public enum Hive
        {
            HKLM = RegistryHive.LocalMachine
        }

        /// <summary>
        /// The value as text, or null when the key or the value is missing.
        /// </summary>
        public static string ReadRegKey64(Hive hive, string subKey, string valueName)
        {
            object value = Read(hive, subKey, valueName);
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// A DWORD value as unsigned decimal text, or null when the key or the value is missing.
        /// </summary>
        public static string ReadRegKey64Numeric(Hive hive, string subKey, string valueName)
        {
            object value = Read(hive, subKey, valueName);
            return value is int ? unchecked((uint)(int)value).ToString() : value == null ? null : value.ToString();
        }

        private static object Read(Hive hive, string subKey, string valueName)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey((RegistryHive)hive, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(subKey))
            {
                return key == null ? null : key.GetValue(valueName);
            }
        }
    }
}
