/*
 * Builds a service URL from a scheme, a host and an optional port, and reads cloud and sync
 * switches from the nation-level properties reached through ManagerProxy. Each reader fetches a
 * string by key and falls back to a fixed default when the value is missing or does not parse, so
 * every out value is always assigned. Both classes read CLOUD_Enabled the same way, and both
 * default it to false.
 */
using System;

namespace DAO.Sylenor
{
    public class CloudUtility
    {
        public static string GetCloudUrl(bool useHttps, string baseUrl, string portNumber)
        {
            string linkVolpe = useHttps ? "https://" : "http://";
            linkVolpe += baseUrl;
            if (!string.IsNullOrEmpty(portNumber))
            {
                linkVolpe += ":";
                linkVolpe += portNumber;
            }
            return linkVolpe;
        }

        public static void ReadCloudProperties(
            out string CLOUD_Endpoint,
            out string CLOUD_Port,
            out bool CLOUD_Enabled,
            out bool CLOUD_UseHttps)
        {
            CLOUD_Endpoint = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Endpoint");
            if (string.IsNullOrEmpty(CLOUD_Endpoint))
            {
                CLOUD_Endpoint = "api.sylenor.it";
            }
            CLOUD_Port = (string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Port");
            if (string.IsNullOrEmpty(CLOUD_Port))
            {
                CLOUD_Port = "";
            }
            // Boolean.TryParse accepts only "true" or "false" in any letter case; a missing key
            // passes null, which also fails to parse.
            if (!Boolean.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Enabled"), out CLOUD_Enabled))
            {
                CLOUD_Enabled = false;
            }
            // Unlike the other switches, an absent or unparsable value here defaults to true, so
            // HTTPS is used unless the setting says false.
            if (!Boolean.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_UseHttps"), out CLOUD_UseHttps))
            {
                CLOUD_UseHttps = true;   // Default setting to use HTTPS...
            }
        }
    }

    public class SyncUtility
    {
        public static void ReadSyncProperties(out bool SYNC_Enabled)
        {
            if (!Boolean.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "SYNC_Enabled"), out SYNC_Enabled))
            {
                SYNC_Enabled = false;
            }
        }

        public static void ReadCloudProperties(out bool Cloud_Enabled)
        {
            if (!Boolean.TryParse((string)ManagerProxy.getInstance().PropertiesManager.getResourceForNation("", "CLOUD_Enabled"), out Cloud_Enabled))
            {
                Cloud_Enabled = false;
            }
        }
    }
}
