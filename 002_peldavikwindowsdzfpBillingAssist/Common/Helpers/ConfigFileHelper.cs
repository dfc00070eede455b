/*
 * Stores typed objects as indented JSON files in a config folder under the application's base
 * directory, not under the current working directory.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 程序目录下 config 文件夹中的 JSON 配置文件
    /// </summary>
    public static class ConfigFileHelper
    {
        static readonly string ConfigDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config");

        public static void InitConfig()
        {
            Directory.CreateDirectory(ConfigDirectory);
        }

        /// <summary>
        /// 文件不存在时返回 default(T)
        /// </summary>
        public static T ReadConfig<T>(string file)
        {
            string path = Path.Combine(ConfigDirectory, file);
            if (!File.Exists(path))
            {
                return default(T);
            }
            // Malformed JSON makes Json.NET throw here; only a missing file is turned into
            // default.
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
        }

        public static void SaveConfig<T>(string file, T value)
        {
            // Creating the folder first lets the very first save succeed. The whole file is then
            // overwritten.
            InitConfig();
            File.WriteAllText(Path.Combine(ConfigDirectory, file), JsonConvert.SerializeObject(value, Formatting.Indented));
        }
    }
}
