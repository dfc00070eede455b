/*
 * Reads and writes per-device settings as JSON files whose names join the device's NSRSBH, SKPBH
 * and a setting name, and leaves the file handling to ConfigFileHelper; DeviceInputFolderSetting
 * is the shape of one such setting, holding four folder paths.
 */
using Newtonsoft.Json;
using System;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.BillingAssistant
{
    class DeviceConfig
    {
        /// <summary>
        /// With NSRSBH "A", SKPBH "B" and config "X" the file is "A.B.X.json"; Get and Set must be
        /// given the same name to reach the same file.
        /// </summary>
        public static T Get<T>(DeviceInfoData data, string config)
            => ConfigFileHelper.ReadConfig<T>($"{data.NSRSBH}.{data.SKPBH}.{config}.json");

        public static void Set<T>(DeviceInfoData data, String strconf, T d)
            => ConfigFileHelper.SaveConfig($"{data.NSRSBH}.{data.SKPBH}.{strconf}.json", d);
    }

    class DeviceInputFolderSetting
    {
        [JsonProperty("DZFPDJ_DRPATH")]
        public string DZFPDJ_DRPATH { get; set; }
        [JsonProperty("DZFPDJ_HXPATH")]
        public string DZFPDJ_HXPATH { get; set; }
        [JsonProperty("FPDJ_DRPATH")]
        public string FPDJ_DRPATH { get; set; }
        [JsonProperty("FPDJ_HXPATH")]
        public string FPDJ_HXPATH { get; set; }
    }
}
