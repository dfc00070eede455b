/*
 * Constructor failures come back through eMsg, which is empty on success, instead of being thrown,
 * so the caller must test it. A native message hook turns App.WM_APP into a call to ShowWhenLogin.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using MahApps.Metro.Controls;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// 登录后的主窗口；收到 App.WM_APP（再次启动的助手发来）时显示并激活自己
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        public MainWindow(out string eMsg)
        {
            eMsg = "";
            try
            {
                InitializeComponent();
                // FindWindow in App.SendMessageToExistYYInvoice looks for this title.
                Title = App.MainWindowTitle;
                // EnsureHandle creates the native window before Show. The hook is therefore in
                // place, and WM_APP arrives even while the window is still hidden.
                IntPtr handle = new WindowInteropHelper(this).EnsureHandle();
                HwndSource.FromHwnd(handle).AddHook(WndProc);
            }
            catch (Exception ex)
            {
                eMsg = ex.Message;
            }
        }

        IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == App.WM_APP)
            {
                ShowWhenLogin();
                handled = true;
            }
            return IntPtr.Zero;
        }

        public void ShowWhenLogin()
        {
            Show();
            // A minimized window is restored to normal before Activate so that it comes forward
            // visibly.
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }
    }
}
