/*
 * Runs the helper's startup sequence before its first window appears. OnStartup first looks for a
 * named mutex to detect a running copy; if it finds one, it posts WM_APP to that copy's window and
 * exits. It then calls TryGetAdmin, which may relaunch the program elevated through StartAsAdmin
 * and block until that copy ends. The relaunch passes an Args value as JSON in the first
 * command-line argument, and OnStartup reads it back to decide whether to kill other processes of
 * the same name. Last, it runs YYUpdate.exe and waits for it.
 */
using System;
using System.Collections.Generic;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using System.Threading;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.BillingAssistant
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Message id that SendMessageToExistYYInvoice posts to the running copy's window, with
        /// zero wParam and lParam.
        /// </summary>
        public const int WM_APP = 37138;

        /// <summary>
        /// Title of the main window, by which SendMessageToExistYYInvoice finds the running copy.
        /// </summary>
        public const string MainWindowTitle = "用友开票助手";

        [DllImport("user32.dll")]
        private static extern IntPtr PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "FindWindowW", SetLastError = true)]
        public static extern IntPtr FindWindow(string lpClassName, byte[] lpWindowName);

        bool IsRunAsAdministrator()
        {
            //windows系统Principal 最高权限是SYSTEM(不是管理员)
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            Trace.WriteLine("启动进程：" + Process.GetCurrentProcess().Id);

            // Registered before any other step so that an exception raised on the UI thread during
            // startup also reaches DispatcherUnhandledExceptionHandler.
            System.Windows.Application.Current.DispatcherUnhandledException += new DispatcherUnhandledExceptionEventHandler(DispatcherUnhandledExceptionHandler);


            try
            {
                // OpenExisting succeeding means the named mutex already exists; the handle is
                // needed only as that signal, so it is closed at once and
                // SendMessageToExistYYInvoice ends this process.
                Mutex m = Mutex.OpenExisting("IsYYInvoiceWindowExisted");
                m.Close();
                SendMessageToExistYYInvoice();
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                //未打开过互斥对象，没有开启过助手
                Trace.WriteLine("助手窗体未生成，继续启动助手");
            }
            catch (UnauthorizedAccessException)
            {
                //开启过旧版本助手
                SendMessageToExistYYInvoice();
            }
            catch (Exception ex)
            {
                Trace.TraceError("发送窗体消息失败:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
            }

            // Elevation comes after the mutex check, so a second launch that finds the mutex exits
            // before any UAC prompt.
            TryGetAdmin();

            // With no command-line argument, other copies are left running; StartAsAdmin passes
            // KillExistedProcess as true, so an elevated relaunch kills every other process with
            // this name, including the process that started it and is waiting on it.
            Args args = new Args() { KillExistedProcess = false };
            string[] commands = Environment.GetCommandLineArgs();
            if (commands.Length > 1)
            {
                args = JsonConvert.DeserializeObject<Args>(commands[1]);
            }

            Process[] p_arry = Process.GetProcesses();
            // Path.GetFileName drops any directory part of the assembly name so it can be compared
            // with Process.ProcessName, which carries no path or extension.
            string processName = Path.GetFileName(Assembly.GetEntryAssembly().GetName().Name);

            // The current process id is excluded so the kill loop never ends this process.
            List<Process> process_exist = p_arry.Where(p => p.ProcessName.Equals(processName) && !p.Id.Equals(Process.GetCurrentProcess().Id)).ToList();

            if (process_exist.Count > 0 && args.KillExistedProcess)
            {
                foreach (Process p in process_exist)
                {
                    p.Kill();
                }
            }

            try
            {
                Trace.WriteLine("正在启动YYUpdate.exe");
                //开始运行开票助手自动安装程序
                Process p = Process.Start(new ProcessStartInfo
                {
                    FileName = @"YYUpdate.exe",
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (p != null)
                {
                    // Startup blocks until the updater exits; if the updater cannot be started,
                    // the error is logged and startup goes on.
                    p.WaitForExit();
                }
                Trace.WriteLine("YYUpdate.exe运行结束");
            }
            catch (Exception ex)
            {
                Trace.TraceError("升级出错:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
            }
        }

        //向已经存在的开票助手发送消息  窗体存在不管是否被影藏 都可以接收到消息
        public void SendMessageToExistYYInvoice()
        {
            IntPtr existWindowHandle = FindWindow(null, Encoding.Unicode.GetBytes(MainWindowTitle));
            if (existWindowHandle == IntPtr.Zero)
            {
                Trace.WriteLine("未能找到旧助手窗体句柄");
            }
            else
            {
                //发送到开票助手  
                PostMessage(existWindowHandle, App.WM_APP, IntPtr.Zero, IntPtr.Zero);
                Trace.WriteLine("助手窗体已经启动，关闭本进程：" + Process.GetCurrentProcess().Id);
            }
            // Exit runs whether or not the window was found, so no caller of this method ever
            // reaches its own next step.
            Environment.Exit(0);
        }

        /// <summary>
        /// 重新启动 获得管理员权限  
        /// </summary>
        public static void StartAsAdmin(bool killExistedProecss)
        {
            Trace.WriteLine("重新申请管理员启动，当前进程：" + Process.GetCurrentProcess().Id);
            ProcessStartInfo proc = new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName);
            // default(Args) starts with a null Version and a false KillExistedProcess; an argument
            // already on this process's command line replaces both before they are adjusted below.
            Args args = default(Args);
            string[] commands = Environment.GetCommandLineArgs();
            //操作系统以管理员身份运行程序 重启进程时剥离管理员身份会重复重启应用程序
            if (commands.Length > 1)
            {
                args = JsonConvert.DeserializeObject<Args>(commands[1]);
            }

            //如果当前程序是通过ClickOnce部署（网络部署），则args里面中的Version为空,需要加上正确的CurrentVersion，yyupdate和开票助手的Version就对应了（否则灰度导入后 升级到服务器上同一版本）
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                // For a ClickOnce deployment this overrides any Version that arrived on the
                // command line.
                args.Version = ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }

            //未取得版本时使用默认版本
            if (args.Version == null)
            {
                args.Version = "1.0.0.0";
            }

            args.KillExistedProcess = killExistedProecss;
            string argsJson = JsonConvert.SerializeObject(args);
            argsJson = argsJson.Replace("\\", "\\\\").Replace("\"", "\\\"");
            proc.Arguments = argsJson;
            proc.UseShellExecute = true;
            // Major version 5 covers XP; from 6 upward the "runas" verb, which needs
            // UseShellExecute set to true above, makes Windows ask for elevation.
            if (Environment.OSVersion.Version.Major > 5) //大于XP 
            {
                //只有Vista 以上系统才会请求 管理员权限 
                proc.Verb = "runas";
            }
            Process p = Process.Start(proc);
            if (p != null)
            {
                // The calling process stays blocked until the elevated copy exits; if the user
                // declines the UAC prompt, Process.Start throws and the catch in TryGetAdmin shows
                // the fallback message.
                p.WaitForExit();
            }
        }

        public static void TryGetAdmin()
        {
            //判断是否以管理员权限运行
            WindowsIdentity windowsIdentity = WindowsIdentity.GetCurrent();
            if (windowsIdentity != null && new WindowsPrincipal(windowsIdentity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                Trace.WriteLine("当前进程以管理员权限启动：" + Process.GetCurrentProcess().Id);
            }
            else
            {
                // On XP no elevation is attempted; the user is only told to run as administrator,
                // and startup continues without those rights.
                if (Environment.OSVersion.Version.Major == 5) // 等于XP系统
                {
                    MessageBox.Show("助手以普通用户权限方式启动,这将影响部分功能的使用，请以管理员身份运行！");
                    return;
                }
                try
                {
                    // A missing key or value is turned into an exception so that it lands in the
                    // same catch as a failed relaunch.
                    string keyname = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
                    Microsoft.Win32.RegistryKey key = RegistryHelpers.GetRegistryKey(keyname);
                    if (key == null)
                    {
                        throw new Exception("未找到键" + keyname + "!");
                    }
                    //检测注册表中是否启动了UAC权限控制
                    object value = key.GetValue("EnableLUA");
                    key.Close();
                    if (value == null)
                    {
                        throw new Exception("未找到键EnableLUA!");
                    }
                    //禁用UAC
                    if (value.ToString().Equals("0", StringComparison.InvariantCultureIgnoreCase))
                    {
                        MessageBox.Show("助手以普通用户权限方式启动,这将影响部分功能的使用，请以管理员身份运行。");
                        return;
                    }
                    Trace.WriteLine("当前未以管理员权限运行,尝试获得管理员权限 ");
                    StartAsAdmin(true);
                }
                catch(Exception e)
                {
                    MessageBox.Show("以管理员方式启动失败，将尝试以普通方式启动,这将影响部分功能的使用，请以管理员身份运行");
                    Trace.WriteLine("普通用户进程：" + Process.GetCurrentProcess().Id);
                    Trace.TraceError(string.Format("以管理员方式启动失败，将尝试以普通方式启动！{0}{1}", Environment.NewLine, "Message: " + e.Message + " StackTrace: " + e.StackTrace + " InnerException: " + e.InnerException));
                }
            }
            
        }

        private void DispatcherUnhandledExceptionHandler(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled stops WPF's default crash handling; the process still
            // ends with exit code -1 once the message box is closed.
            e.Handled = true;
            Exception ex = e.Exception;
            Trace.TraceError(ex.StackTrace);
            MessageBox.Show(string.Format("发生了未知的错误，请分析日志文件查找原因：{0}", ex.Message), "SOS", MessageBoxButton.OK, MessageBoxImage.Hand);
            Environment.Exit(-1);
        }


    }

    /// <summary>
    /// Carries startup options between processes as JSON in the first command-line argument;
    /// StartAsAdmin writes it and OnStartup reads it, so the JsonProperty names must stay the same
    /// on both sides.
    /// </summary>
    public struct Args
    {
        [JsonProperty("Version")]
        public string Version { get; set; }

        [JsonProperty("KillExistedProcess")]
        public bool KillExistedProcess { get; set; }
    }
}
