/*
 * Shows a settings dialog that loads stored network and startup options into the view's "Settings"
 * resource, saves them on confirm, and adds or removes a per-user Windows logon Run entry for the
 * running executable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Common.Helpers;
using Microsoft.Win32;
using System.Reflection;
using System.Diagnostics;
using MahApps.Metro.Controls;
using System.Windows.Input;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    public partial class NetworkSettingView
    {
        public NetworkSettingView()
        {
            InitializeComponent();
            // The loaded values are copied onto the existing resource instance rather than
            // replacing it, so anything holding that instance sees them; if the resource is
            // missing, nothing is copied.
            var settings = this.Resources["Settings"] as Settings;
            var settingsFromFile = AppConfigHelper.GetInstance().GetSettings();
            if (settings != null)
            {
                settings.IpAddress = settingsFromFile.IpAddress;
                settings.Port = settingsFromFile.Port;
                settings.UpdateUrl = settingsFromFile.UpdateUrl;
                settings.StartUpOnAppSystemStart = settingsFromFile.StartUpOnAppSystemStart;
                settings.StartServiceOnLogin = settingsFromFile.StartServiceOnLogin;
                settings.LoginOnAppStart = settingsFromFile.LoginOnAppStart;
            }

        }

        private void OnConfirm(object sender, RoutedEventArgs e)
        {
            var settings = this.Resources["Settings"] as Settings;
            // Settings are saved before the registry step, so a registry failure cannot block
            // saving.
            AppConfigHelper.GetInstance().SaveSettings(settings);
            SetStartup(settings);
            this.Close();
        }

        // 开机自启
        private void SetStartup(Settings settings)
        {
            try
            {
                // The key is opened writable; if it is absent the call returns null and every
                // later `Key?.` call is skipped.
                RegistryKey Key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                String assemblyFilePath = Assembly.GetEntryAssembly().Location;
                // Otherwise the value is removed; passing false to DeleteValue means a missing
                // value raises no error.
                if (settings.StartUpOnAppSystemStart && assemblyFilePath != null)
                {
                    //true 为 开机自启动
                    Key?.SetValue("SyvoLin", assemblyFilePath, RegistryValueKind.ExpandString);
                }
                else
                {
                    //  为 开机不自启动
                    Key?.DeleteValue("SyvoLin", false);
                }
                Key?.Close();
            }
            catch (Exception ex)
            {
                // Errors are only traced, so the dialog still closes.
                Trace.TraceError("Message: " + ex.Message + " StackTrace: " + ex.StackTrace + " InnerException: " + ex.InnerException);

            }
        }
        private void OnCancel(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
