using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Product keys as Windows and Office keep them in DigitalProductId: 15 key bytes holding a
    /// base-24 number, written as 25 letters and digits in five groups.
    /// </summary>
    public static class LicenseUtil
    {
        private const string KeyDigits = "BCDFGHJKMPQRTVWXY2346789";
        private const int WindowsKeyOffset = 52;
        private const int OfficeKeyOffset = 808;
        private const int KeyLength = 15;
        /// <summary>
        /// Volume-licensed installs keep no key, so their key bytes are zero and decode to this.
        /// </summary>
        private const string VolumeLicenseKey = "BBBBB-BBBBB-BBBBB-BBBBB-BBBBB";
        private static readonly string[] OfficeKeys = new string[] { @"SOFTWARE\Microsoft\Office", @"SOFTWARE\Wow6432Node\Microsoft\Office" };

        public static byte[] ExtractWindowsKeybits(byte[] digitalProductId)
        {
            return ExtractKeybits(digitalProductId, WindowsKeyOffset);
        }

        private static byte[] ExtractKeybits(byte[] digitalProductId, int offset)
        {
            byte[] keyBits = new byte[KeyLength];
            Array.Copy(digitalProductId, offset, keyBits, 0, KeyLength);
            return keyBits;
        }

        public static string DecodeWindowsKey(byte[] keyBits)
        {
            byte[] number = (byte[])keyBits.Clone();
            char[] key = new char[29];
            for (int i = key.Length - 1; i >= 0; i--)
            {
                if ((i + 1) % 6 == 0)
                {
                    key[i] = '-';
                    continue;
                }
                // Divides the little-endian number by 24; the remainder is the next digit from
                // the right.
                int remainder = 0;
                for (int j = KeyLength - 1; j >= 0; j--)
                {
                    remainder = (remainder << 8) | number[j];
                    number[j] = (byte)(remainder / 24);
                    remainder %= 24;
                }
                key[i] = KeyDigits[remainder];
            }
            return new string(key);
        }

        public static bool IsVolumeLicenseKey(string key, out string keyType)
        {
            keyType = VolumeLicenseKey.Equals(key) ? "Volume License" : string.Empty;
            return keyType.Length > 0;
        }

        /// <summary>
        /// A volume-licence key is replaced by its key-type text; any other key is returned as is.
        /// </summary>
        public static string CheckVolumeLicenseKey(string key)
        {
            string keyType;
            return IsVolumeLicenseKey(key, out keyType) ? keyType : key;
        }

        /// <summary>
        /// The licence channel named in a licensing description ("..., RETAIL channel",
        /// "VOLUME_KMSCLIENT channel") or an EULAID ("XPSP2_RM.0_PRO_OEM_V_en"): VOLUME, OEM,
        /// RETAIL, or Other.
        /// </summary>
        public static string GetLicenseType(string text)
        {
            string upper = (text ?? string.Empty).ToUpperInvariant();
            if (upper.Contains("VOLUME") || upper.Contains("_VL") || upper.Contains("_VOL"))
            {
                return "VOLUME";
            }
            if (upper.Contains("OEM"))
            {
                return "OEM";
            }
            if (upper.Contains("RETAIL") || upper.Contains("_RTL"))
            {
                return "RETAIL";
            }
            return "Other";
        }

        /// <summary>
        /// Installed Office products under Office\*\Registration\{product code}, by product name:
        /// ProductName, ProductID, the decoded DigitalProductID and the registry Path. Office 2010
        /// and later keep the key bytes at offset 808 of a longer DigitalProductID.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> ExtractKeys()
        {
            Dictionary<string, Dictionary<string, string>> products = new Dictionary<string, Dictionary<string, string>>();
            foreach (string officeKey in OfficeKeys)
            {
                using (RegistryKey office = Registry.LocalMachine.OpenSubKey(officeKey))
                {
                    if (office == null)
                    {
                        continue;
                    }
                    foreach (string version in office.GetSubKeyNames())
                    {
                        string registrationPath = officeKey + @"\" + version + @"\Registration";
                        using (RegistryKey registration = Registry.LocalMachine.OpenSubKey(registrationPath))
                        {
                            if (registration == null)
                            {
                                continue;
                            }
                            foreach (string productCode in registration.GetSubKeyNames())
                            {
                                using (RegistryKey product = registration.OpenSubKey(productCode))
                                {
                                    byte[] digitalId = product.GetValue(RegistryConstants.KEY_DIGITAL_ID) as byte[];
                                    string name = product.GetValue(RegistryConstants.KEY_PRODUCT_NAME) as string;
                                    if (digitalId == null || string.IsNullOrEmpty(name))
                                    {
                                        continue;
                                    }
                                    Dictionary<string, string> keyInfo = new Dictionary<string, string>();
                                    keyInfo[RegistryConstants.KEY_PRODUCT_NAME] = name;
                                    keyInfo[RegistryConstants.KEY_PRODUCT_ID] = product.GetValue(RegistryConstants.KEY_PRODUCT_ID) as string;
                                    keyInfo[RegistryConstants.KEY_DIGITAL_ID] = DecodeWindowsKey(ExtractKeybits(digitalId, digitalId.Length >= OfficeKeyOffset + KeyLength ? OfficeKeyOffset : WindowsKeyOffset));
                                    keyInfo["Path"] = registrationPath + @"\" + productCode;
                                    products[name] = keyInfo;
                                }
                            }
                        }
                    }
                }
            }
            return products;
        }

        /// <summary>
        /// The release type in an Office product code {BRMMmmmm-...}, the digit after the first:
        /// 0 volume licence, 1 retail, 2 trial.
        /// </summary>
        public static string GetOfficeLicenseType(string path)
        {
            string productCode = path.Substring(path.LastIndexOf('\\') + 1).TrimStart('{');
            switch (productCode.Length > 1 ? productCode[1] : ' ')
            {
                case '0':
                    return "VOLUME";
                case '1':
                    return "RETAIL";
                case '2':
                    return "TRIAL";
                default:
                    return "Other";
            }
        }
    }
}
