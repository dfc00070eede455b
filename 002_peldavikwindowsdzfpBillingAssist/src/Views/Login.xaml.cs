/*
 * Runs the login window: it restores remembered credentials, turns the typed password into a
 * SHA-1-and-reverse string, RSA-encrypts that with a key fetched from the server, and posts it to
 * the login service before opening MainWindow. The constructor marks a restored password as
 * already converted through isDefaultPassword, and any edit in the password box clears that flag,
 * so OnLoginCommand knows whether to convert again. A successful login stores the returned token
 * in AppConfigHelper before MainWindow is built. The remaining handlers switch between this window
 * and the network settings window, run the deployment update flow and shut the app down on close.
 */
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using Newtonsoft.Json;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.Rest;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Threading;
using System.Threading;
using System.Reflection;
using System.Deployment.Application;
using System.Diagnostics;
using System.IO;

namespace peldavik.windows.dzfp.BillingAssistant.Views
{
    /// <summary>
    /// Login.xaml 的交互逻辑
    /// </summary>
    public partial class Login : MetroWindow
    {
        /// <summary>
        /// Static, so the mutex created in the constructor stays referenced for the life of the
        /// process; it is requested with initial ownership.
        /// </summary>
        static System.Threading.Mutex mu;
        /// <summary>
        /// True only while the password box holds the value restored from userinfo.json, which was
        /// saved after conversion; OnLoginCommand then skips hashing so that value is not converted
        /// twice.
        /// </summary>
        public bool isDefaultPassword = false;
        MainWindow _mainWindow;
        public Login()
        {
            try
            {
                // A failure here is only logged, and the window is still built.
                mu = new Mutex(true, "IsYYInvoiceWindowExisted");
            }
            catch (Exception ex)
            {
                Trace.TraceError("生成Mutex对象失败,Message:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
            }

            ConfigFileHelper.InitConfig();
            InitializeComponent();
            // Null when nothing was saved, in which case every field keeps its XAML default.
            var userInfo = ConfigFileHelper.ReadConfig<UserInfo>("userinfo.json");
            if (userInfo != null)
            {
                Usercode.Text = userInfo.Usercode;
                // UnprotectPassword yields an empty string when the saved value cannot be
                // decrypted, and an empty box then stops OnLoginCommand at its empty-password
                // check.
                passwordBox1.Password = UnprotectPassword(userInfo.Password);
                Rememberusername.IsChecked = userInfo.Rememberusercode;
                RememberPassword.IsChecked = userInfo.RememberPassword;
                // Set after the password is assigned, because assigning Password raises
                // PasswordChanged, whose handler clears this flag.
                isDefaultPassword = true;
            }

            Version.Text = GetPublishedVersion().ToString();
            // Pressing Return anywhere in the window takes the same path as the login button.
            KeyDown += (sender, e) =>
            {
                if (e.Key == Key.Return)
                {
                    OnLoginCommand();
                }
            };

        }

        /// <summary>
        /// 如果当前现有百旺版本是旧版，则助手目录下这些dll，使用BWOldDLL文件夹中的dll
        /// 如果当前现有百旺版本是新版，则使用BWNewDLL文件夹中的dll
        /// </summary>
        private void CompatibleWithBwVersionDLL()
        {
            //兼容开票百旺版本的
            try
            {
                Trace.WriteLine("CompatibleWithBwVersionDLL，兼容性处理");
                string valueKpRegPath = @"SOFTWARE\skfpkprj\skfpkprj";
                RegistryKey valueKpReg = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(valueKpRegPath);
                if (valueKpReg != null)
                {
                    // A key without an installdir value makes ToString throw, which lands in the
                    // catch at the end of the method.
                    var kpInstallpath = valueKpReg.GetValue("installdir").ToString();
                    if (!string.IsNullOrEmpty(kpInstallpath))
                    {
                        // Adds a trailing backslash, e.g. "C:\kp" becomes "C:\kp\".
                        if ('\\' != kpInstallpath[kpInstallpath.Length - 1])
                            kpInstallpath += "\\";

                        DirectoryInfo kpInsDir = new DirectoryInfo(kpInstallpath);
                        List<string> files = new List<string>();
                        foreach (FileInfo file in kpInsDir.GetFiles())
                        {
                            files.Add(file.Name);
                        }
                        // The presence of newskkp.exe in the install directory is the only test
                        // that chooses between the BWNewDLL and BWOldDLL folders.
                        if (files.Any(p => p.Equals("newskkp.exe"))) //新版百旺
                        {
                            DirectoryInfo userKpDir = new DirectoryInfo(Directory.GetCurrentDirectory() + "\\BWNewDLL\\");
                            foreach (FileInfo file in userKpDir.GetFiles())
                            {
                                // The path passed to the DirectoryInfo ends in a backslash, so
                                // appending the file name gives the full source path; existing
                                // files in the current directory are overwritten.
                                File.Copy(userKpDir + file.Name, Directory.GetCurrentDirectory() + "\\" + file.Name, true);
                            }
                            Trace.WriteLine("当前开票软件为新版本，使用BWNewDLL目录下文件替换助手目录下dll");
                        }
                        else  //旧版百旺
                        {
                            DirectoryInfo userKpDir = new DirectoryInfo(Directory.GetCurrentDirectory() + "\\BWOldDLL\\");
                            foreach (FileInfo file in userKpDir.GetFiles())
                            {
                                File.Copy(userKpDir + file.Name, Directory.GetCurrentDirectory() + "\\" + file.Name, true);
                            }
                            Trace.WriteLine("当前开票软件为旧版本百旺，使用BWOldDLL目录下文件替换助手目录下dll");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failure part way through can leave only
                // some files copied.
                Trace.TraceError("CompatibleWithBwVersionDLL:" + ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }

        public static Version GetPublishedVersion()
        {
            // A ClickOnce network deployment reports its deployment version; any other install
            // reports the executing assembly's version.
            if (!ApplicationDeployment.IsNetworkDeployed)
                return Assembly.GetExecutingAssembly().GetName().Version;

            //获取发布版本
            return ApplicationDeployment.CurrentDeployment.CurrentVersion;
        }

        private void passwordBox1_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Any edit, clearing included, means the box now holds plain text that must be
            // converted at login.
            isDefaultPassword = false;
        }

        private void MetroWindow_Closed(object sender, EventArgs e)
        {
            OnClosedCommand();
        }
        private void login_Click(object sender, RoutedEventArgs e)
        {
            OnLoginCommand();
        }

        private void Setting_Click(object sender, RoutedEventArgs e)
        {
            OnSetCommand();
        }
        private void Update_Click(object sender, RoutedEventArgs e)
        {

            UpdateCheckInfo info = null;

            if (ApplicationDeployment.IsNetworkDeployed)
            {
                ApplicationDeployment ad = ApplicationDeployment.CurrentDeployment;

                try
                {
                    // Each catch below shows a message and returns, so info is only read after a
                    // successful check.
                    info = ad.CheckForDetailedUpdate();

                }
                catch (DeploymentDownloadException dde)
                {
                    DialogManager.ShowMessageAsync(this, "提示", "这个新版本的应用程序无法在这个时候下载。 \n\n请检查您的网络连接，或稍后再试。错误: " + dde.Message);
                    return;
                }
                catch (InvalidDeploymentException ide)
                {
                    DialogManager.ShowMessageAsync(this, "提示", "无法检查应用程序的新版本。ClickOnce部署是失败的。请重新部署应用程序并重试。 错误: " + ide.Message);
                    return;
                }
                catch (InvalidOperationException ioe)
                {
                    DialogManager.ShowMessageAsync(this, "提示", "无法更新此应用程序。它可能不是一个ClickOnce应用程序。 错误: " + ioe.Message);
                    return;
                }

                if (info.UpdateAvailable)
                {
                    Boolean doUpdate = true;

                    // An optional update asks OK/Cancel and Cancel skips it; a required update
                    // only informs and always proceeds.
                    if (!info.IsUpdateRequired)
                    {
                        System.Windows.Forms.DialogResult dr = System.Windows.Forms.MessageBox.Show("更新可用。您现在要更新应用程序吗？", "更新", System.Windows.Forms.MessageBoxButtons.OKCancel);
                        if (System.Windows.Forms.DialogResult.OK != dr)
                        {
                            doUpdate = false;
                        }
                    }
                    else
                    {
                        // Display a message that the app MUST reboot. Display the minimum required version.
                        System.Windows.Forms.MessageBox.Show("此应用程序已检测到您当前的强制更新版本到版本 " + info.MinimumRequiredVersion +
                            "。应用程序将安装更新和重新启动。", "更新", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    }

                    if (doUpdate)
                    {
                        try
                        {
                            ad.Update();
                            System.Windows.Forms.MessageBox.Show("该应用程序已升级，现在将重新启动。");
                            // Restart starts a new instance and Close then ends this window.
                            System.Windows.Forms.Application.Restart();
                            this.Close();
                        }
                        catch (DeploymentDownloadException dde)
                        {
                            System.Windows.Forms.MessageBox.Show("无法安装应用程序的最新版本。\n\n请检查您的网络连接，或稍后再试。错误: " + dde);
                        }
                    }
                }
            }
            else
            {
                try
                {
                    // Outside ClickOnce, RalbeDex.exe is started without a window.
                    ProcessStartInfo info2 = new ProcessStartInfo
                    {
                        FileName = "RalbeDex.exe",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    Process pro = Process.Start(info2);
                    // Process.Start can return null; otherwise the UI thread blocks until the
                    // process exits.
                    if (pro != null)
                        pro.WaitForExit();
                }
                catch (Exception ex)
                {
                    System.Windows.Forms.MessageBox.Show("无法更新！\n" + ex.ToString(), "提示");
                }


            }
        }

        public void OnLoginCommand()
        {
            try
            {
                // The user code is checked before the password, so only the first missing field is
                // reported.
                var userCode = Usercode.Text;
                var password = passwordBox1.Password;
                if (string.IsNullOrEmpty(userCode))
                {
                    DialogManager.ShowMessageAsync(this,"提示", "请输入用户名");
                    return;
                }
                if (string.IsNullOrEmpty(password))
                {
                    DialogManager.ShowMessageAsync(this,"提示", "密码不能为空");
                    return;
                }

                //系统登陆
                if (!isDefaultPassword)
                {
                    // SHA-1 gives 40 lowercase hex characters, which are then reversed, e.g.
                    // "0a1b…9f" becomes "f9…b1a0".
                    using (SHA1Managed sha1 = new SHA1Managed())
                    {
                        password = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower();
                    }
                    Char[] cArray = password.ToCharArray();
                    Array.Reverse(cArray);//puts the values in array in reverse order 
                    password = new string(cArray);
                }
                // A fresh object each time: an unchecked box leaves its field at the default, so
                // the next save drops the earlier usercode or password.
                var uInfo = new UserInfo();
                if (Rememberusername.IsChecked.Value)
                {
                    uInfo.Usercode = userCode;
                }
                uInfo.Rememberusercode = Rememberusername.IsChecked.Value;
                if (RememberPassword.IsChecked.Value)
                {
                    // The converted password, not the typed one, is encrypted with DPAPI for the
                    // current Windows user and stored as Base64; this save happens before the
                    // server is contacted, so it is kept even if login fails.
                    uInfo.Password = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
                }
                uInfo.RememberPassword = RememberPassword.IsChecked.Value;
                ConfigFileHelper.SaveConfig("userinfo.json", uInfo);


                //验证证书
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback((s, c, i, er) => { return er == SslPolicyErrors.None; });
                // The validation callback set just above is process-wide and accepts a server
                // certificate only when no SSL policy errors are reported. Code "0000" means
                // success; a null response shows the dialog with a null message.
                var pubKeyParam = NetHelper.HttpWebRequestByGet<PubKeyParam>(AppConfigHelper.GetInstance().GetBaseUrl() + "/cas/v1/pubkey");
                if (pubKeyParam == null || !pubKeyParam.Code.Equals("0000"))
                {
                    DialogManager.ShowMessageAsync(this,"登陆错误", pubKeyParam?.Msg);
                    return;
                }
                //密码加密
                var pubkey = MakeKey(pubKeyParam.Datas.Modules, pubKeyParam.Datas.Exponent, false);
                // Raw RsaEngine applies no padding, so the UTF-8 bytes of the converted password
                // are encrypted directly as one block with the server's modulus and exponent.
                var engine = new RsaEngine();

                engine.Init(true, pubkey);
                byte[] rsaMydata = System.Text.Encoding.UTF8.GetBytes(password);
                rsaMydata = engine.ProcessBlock(rsaMydata, 0, rsaMydata.Length);
                // The cipher bytes become lowercase hex without separators, e.g. 0x0A,0xFF gives
                // "0a-ff" then "0aff".
                var pwd = BitConverter.ToString(rsaMydata).Replace("-", "").ToLower();
                var msg = new LoginMsg();
                msg.Account = userCode;
                msg.Password = pwd;

                //登录请求参数
                msg.Srcapp = "client_app";//来源应用
                // The first attempt uses user type 2.
                msg.Usertype = 2;//用户类型
                var json = JsonConvert.SerializeObject(msg);
                var res = NetHelper.HttpWebRequestByPost<LoginResult>(AppConfigHelper.GetInstance().GetBaseUrl() + "/cas/v1/mobile/user/mobilelogin", json);
                if (res == null)
                {
                    DialogManager.ShowMessageAsync(this,"提示", "登陆失败");
                    return;
                }
                // Code 4001 ends the attempt with the server's message; any other non-"0000" code
                // retries once as user type 3.
                if (!res.Code.Equals("0000"))
                {
                    if (res.Code.Equals("4001"))
                    {
                        DialogManager.ShowMessageAsync(this,"提示", res.Msg);
                        return;
                    }
                    //改用主账户登录
                    msg.Usertype = 3;//用户类型：主账户
                    // Only Usertype changes, so the same encrypted password is resent.
                    json = JsonConvert.SerializeObject(msg);
                    res = NetHelper.HttpWebRequestByPost<LoginResult>(AppConfigHelper.GetInstance().GetBaseUrl() + "/cas/v1/mobile/user/mobilelogin", json);
                    if (res == null)
                    {
                        DialogManager.ShowMessageAsync(this,"提示", "登陆失败");
                        return;
                    }
                    if (!res.Code.Equals("0000"))
                    {
                        DialogManager.ShowMessageAsync(this,"提示", res.Msg);
                        return;
                    }
                }
                // The token is stored on the shared config instance before MainWindow is
                // constructed.
                AppConfigHelper.GetInstance().Token = res.Datas.Token;
                var eMsg = "";
                // MainWindow reports problems through eMsg; a non-empty value closes it and leaves
                // this window open.
                _mainWindow = new MainWindow(out eMsg);
                if (!string.IsNullOrEmpty(eMsg))
                {
                    _mainWindow.Close();
                    System.Windows.Forms.MessageBox.Show(eMsg);
                    return;
                }
                _mainWindow.ShowWhenLogin();
                // Closing raises Closed, whose handler OnClosedCommand now finds _mainWindow set.
                this.Close();
            }
            catch (Exception ex)
            {
                // Any exception in the sequence is logged and shown; nothing is retried.
                Trace.TraceError("Login OnLoginCommand:Message:" + ex.Message + " StackTrace:" + ex.StackTrace + " InnerException:" + ex.InnerException);
                DialogManager.ShowMessageAsync(this,"提示", "登陆失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 记住的密码只以当前 Windows 用户的 DPAPI 加密保存；解不开（未记住、旧文件或其他用户的文件）时为空
        /// </summary>
        static string UnprotectPassword(string savedPassword)
        {
            // Any exception, including a null or non-Base64 value or data encrypted by another
            // Windows user, yields "".
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(savedPassword), null, DataProtectionScope.CurrentUser));
            }
            catch (Exception)
            {
                return "";
            }
        }



        /// <summary>
        /// Both strings are parsed as base-16, e.g. exponent "10001" becomes 65537; the login call
        /// passes false, giving a public key.
        /// </summary>
        private RsaKeyParameters MakeKey(string modulusHexString, string exponentHexString,
         bool isPrivateKey)
        {
            BigInteger modulus = new BigInteger(modulusHexString, 16);
            BigInteger exponent = new BigInteger(exponentHexString, 16);
            return new RsaKeyParameters(isPrivateKey, modulus, exponent);
        }

        public void OnSetCommand()
        {
            // The login window is hidden, not closed, while settings are open; Setting_Closed
            // shows it again.
            this.Hide();
            Window view = new NetworkSettingView();
            view.Show();
            view.Closed += Setting_Closed;
        }

        private void Setting_Closed(object sender, EventArgs e)
        {
            this.Show();
        }
        /// <summary>
        /// Shuts down only once a MainWindow exists and is not active; closing before any login
        /// attempt leaves _mainWindow null and does nothing here.
        /// </summary>
        public void OnClosedCommand()
        {
            //在初始化的主窗口都未激活时，app会被关闭
            if (null != _mainWindow && !_mainWindow.IsActive)
                Application.Current.Shutdown();
        }

        private void Login_ContentRendered(object sender, EventArgs e)
        {
            // When the LoginOnAppStart setting is on, a login runs once the window's content has
            // rendered, using whatever credentials were restored.
            if (AppConfigHelper.GetInstance().GetSettings().LoginOnAppStart)
            {
                login_Click(null, null);
            }
        }
    }
}
