/*
 * Reads and writes configuration values under HKEY_LOCAL_MACHINE, below a fixed SOFTWARE prefix
 * unless the caller supplies its own. The nation and region overloads all pass into
 * getResourceForASL or setResourceForASL with null scope arguments, and those methods ignore
 * region and asl. Every scope therefore reads and writes the same key, prefix + subKey. Reads
 * return null for a missing key; writes log a warning and return false on failure.
 */
using log4net;
using Microsoft.Win32;
using Millennium.Millewin.Contract;
using System;
using System.Collections.Generic;

namespace DAO_BASE
{
    class RegistryPropertiesManager : IPropertiesManager
    {
        private static ILog Logger = LogManager.GetLogger(typeof(RegistryPropertiesManager));
        /// <summary>
        /// The prefix ends with a backslash, so subKey "mw_gate" opens the mw_gate key below it,
        /// and an empty subKey opens the prefix key itself.
        /// </summary>
        private const String prefix = @"SOFTWARE\Millennium-Teltaza\";

        public Dictionary<string, object> getResource(string subKey, string region, string asl)
        {
            return getResource(subKey, region, asl, prefix);
        }

        /// <summary>
        /// The prefix parameter hides the constant, so callers can read outside the default folder.
        /// Each value name maps to its raw registry object, such as a string for REG_SZ or an int
        /// for REG_DWORD. Null means the key does not exist; an empty dictionary means it has no
        /// values.
        /// </summary>
        public Dictionary<string, object> getResource(string subKey, string region, string asl, string prefix)
        {
            Dictionary<string, object> dic = new Dictionary<string, object>();
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(prefix + subKey))
            {
                if (registryKey != null)
                {
                    String[] names = registryKey.GetValueNames();
                    foreach (string name in names)
                    {
                        dic.Add(name, registryKey.GetValue(name));
                    }
                    return dic;
                }
                else
                {
                    Logger.Warn("MasterKey not found for subKey " + subKey);
                    return null;
                }
            }
        }

        public object getResourceForASL(string subKey, string key, string region, string asl)
        {
            return getResourceForASL(subKey, key, region, asl, prefix);
        }

        public object getResourceForASL(string subKey, string key, string region, string asl, string prefix)
        {
            using (RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(prefix + subKey))
            {
                if (registryKey != null)
            {
                // GetValue returns null when the value name is absent, so a caller gets the same
                // null for a missing value and a missing key.
                return registryKey.GetValue(key);
            }
            else
            {
                Logger.Warn("MasterKey not found for subKey " + subKey);
                return null;
            }
        }
        }

        public object getResourceForRegion(string subKey, string key, string region)
        {
            return getResourceForRegion(subKey, key, region, prefix);
        }

        public object getResourceForRegion(string subKey, string key, string region, string prefix)
        {
            return getResourceForASL(subKey, key, region, null, prefix);
        }

        public object getResourceForNation(string subKey, string key, string prefix)
        {
            return getResourceForASL(subKey, key, null, null, prefix);
        }

        public object getResourceForNation(string subKey, string key)
        {
            return getResourceForNation(subKey, key, prefix);
        }

        public bool setResourceForNation(string subKey, string key, object value, string prefix)
        {
            return setResourceForASL(subKey, key, null, null, value, prefix);
        }

        public bool setResourceForNation(string subKey, string key, object value)
        {
            return setResourceForASL(subKey, key, null, null, value, prefix);
        }

        public bool setResourceForRegion(string subKey, string key, string region, object value, string prefix)
        {
            return setResourceForASL(subKey, key, region, null, value, prefix);
        }

        public bool setResourceForRegion(string subKey, string key, string region, object value)
        {
            return setResourceForASL(subKey, key, region, null, value, prefix);
        }

        public bool setResourceForASL(string subKey, string key, string region, string asl, object value)
        {
            return setResourceForASL(subKey, key, region, asl, value, prefix);
        }

        public bool setResourceForASL(string subKey, string key, string region, string asl, object value, string prefix)
        {
            try
            {
                // CreateSubKey opens the key for writing and creates it if needed. Writing under
                // HKEY_LOCAL_MACHINE usually needs administrative rights; any exception, including
                // one from a null value, is logged and gives false.
                using (RegistryKey registryKey = Registry.LocalMachine.CreateSubKey(prefix + subKey))
                {
                    registryKey.SetValue(key, value);
                    registryKey.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Warn("Propert " + key + " was not stored int folder " + prefix + subKey, e);
                return false;
            }

            return true;
        }
    }
}
