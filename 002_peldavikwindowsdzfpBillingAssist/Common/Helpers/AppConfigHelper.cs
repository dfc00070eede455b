/*
 * One process-wide instance is created eagerly behind a private constructor. It keeps the login
 * token in memory only and hands settings persistence to ConfigFileHelper under settings.json.
 */
using peldavik.windows.dzfp.Contract.Models;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// 进程内唯一：登录令牌与网络设置（config/settings.json）
    /// </summary>
    public class AppConfigHelper
    {
        /// <summary>
        /// 后台服务默认端口（stubs/backend 的默认端口）
        /// </summary>
        public const int DefaultPort = 18080;

        const string SettingsFile = "settings.json";

        static readonly AppConfigHelper _instance = new AppConfigHelper();

        AppConfigHelper()
        {
        }

        public static AppConfigHelper GetInstance()
        {
            return _instance;
        }

        public string Token { get; set; }

        public Settings GetSettings()
        {
            // The file is read on every call with no caching. If the file is missing, the method
            // returns a loopback address with DefaultPort, and this default is not saved.
            return ConfigFileHelper.ReadConfig<Settings>(SettingsFile) ?? new Settings { IpAddress = "127.0.0.1", Port = DefaultPort };
        }

        public void SaveSettings(Settings settings)
        {
            ConfigFileHelper.SaveConfig(SettingsFile, settings);
        }

        public string GetBaseUrl()
        {
            Settings settings = GetSettings();
            return $"http://{settings.IpAddress}:{settings.Port}";
        }
    }
}
