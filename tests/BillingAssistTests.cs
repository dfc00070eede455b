using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using peldavik.windows.dzfp.BillingAssistant;
using peldavik.windows.dzfp.Common;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.Rest;
using Xunit;

// The back-end stand-in (stubs/backend) on a free port of 127.0.0.1, for the whole class.
public class BackendFixture : IDisposable
{
    public readonly int Port = FreePort();
    public readonly BackendServer Server;

    public BackendFixture()
    {
        Server = new BackendServer(Port);
        Server.Start();
    }

    public void Dispose() { Server.Stop(); }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

public class BillingAssistTests : IClassFixture<BackendFixture>, IDisposable
{
    readonly BackendFixture backend;
    readonly string settingsFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "settings.json");

    public BillingAssistTests(BackendFixture backend)
    {
        this.backend = backend;
        File.Delete(settingsFile);
        AppConfigHelper.GetInstance().Token = null;
    }

    public void Dispose() { File.Delete(settingsFile); }

    void PointAtBackend()
    {
        AppConfigHelper.GetInstance().SaveSettings(new Settings { IpAddress = "127.0.0.1", Port = backend.Port });
    }

    // What the login window sends: the reversed SHA-1 hex of the password, raw-RSA encrypted.
    static LoginMsg LoginAs(string account, string password, int usertype)
    {
        string digest;
        using (var sha1 = new SHA1Managed())
        {
            char[] hex = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower().ToCharArray();
            Array.Reverse(hex);
            digest = new string(hex);
        }
        var key = NetHelper.HttpWebRequestByGet<PubKeyParam>(AppConfigHelper.GetInstance().GetBaseUrl() + "/cas/v1/pubkey");
        Assert.Equal("0000", key.Code);
        var engine = new RsaEngine();
        engine.Init(true, new RsaKeyParameters(false, new BigInteger(key.Datas.Modules, 16), new BigInteger(key.Datas.Exponent, 16)));
        byte[] data = Encoding.UTF8.GetBytes(digest);
        data = engine.ProcessBlock(data, 0, data.Length);
        return new LoginMsg { Account = account, Password = BitConverter.ToString(data).Replace("-", "").ToLower(), Srcapp = "client_app", Usertype = usertype };
    }

    static CommonResponse<LoginResult> Post(LoginMsg msg)
    {
        return NetHelper.HttpWebRequestByPost<LoginResult>(AppConfigHelper.GetInstance().GetBaseUrl() + "/cas/v1/mobile/user/mobilelogin", JsonConvert.SerializeObject(msg));
    }

    [Fact]
    public void SettingsDefaultThenSavedAndReadBack()
    {
        Settings defaults = AppConfigHelper.GetInstance().GetSettings();
        Assert.Equal("127.0.0.1", defaults.IpAddress);
        Assert.False(defaults.LoginOnAppStart || defaults.StartServiceOnLogin || defaults.StartUpOnAppSystemStart);
        Assert.Equal("http://127.0.0.1:" + AppConfigHelper.DefaultPort, AppConfigHelper.GetInstance().GetBaseUrl());

        AppConfigHelper.GetInstance().SaveSettings(new Settings { IpAddress = "localhost", Port = 9001, UpdateUrl = "http://localhost/update", LoginOnAppStart = true });
        Settings saved = AppConfigHelper.GetInstance().GetSettings();
        Assert.Equal("http://localhost/update", saved.UpdateUrl);
        Assert.True(saved.LoginOnAppStart);
        Assert.False(saved.StartServiceOnLogin);
        Assert.Equal("http://localhost:9001", AppConfigHelper.GetInstance().GetBaseUrl());
    }

    [Fact]
    public void LoginThroughNetHelperGivesWhatLoginChecks()
    {
        PointAtBackend();
        var ok = Post(LoginAs("kpy01", "123456", 2));
        Assert.Equal("0000", ok.Code);
        Assert.NotEmpty(ok.Datas.Token);

        Assert.Equal("4001", Post(LoginAs("kpy01", "wrong", 2)).Code);
        // No user of type 2: Login then tries the main account, type 3.
        Assert.NotEqual("4001", Post(LoginAs("admin", "admin888", 2)).Code);
        Assert.Equal("0000", Post(LoginAs("admin", "admin888", 3)).Code);

        // Nothing listens on a freshly freed port. The test expects NetHelper to return null here
        // rather than throw.
        AppConfigHelper.GetInstance().SaveSettings(new Settings { IpAddress = "127.0.0.1", Port = BackendFixture.FreePort() });
        Assert.Null(NetHelper.HttpWebRequestByGet<PubKeyParam>(AppConfigHelper.GetInstance().GetBaseUrl() + "/cas/v1/pubkey"));
    }

    [Fact]
    public void PrivateApiNeedsTheTokenThatLoginSets()
    {
        PointAtBackend();
        string url = AppConfigHelper.GetInstance().GetBaseUrl() + "/bd/privateapi/taxmech/autoupdate/bmbbh";
        string json = "{\"nsrsbh\":\"911101087890123456\",\"bmbbh\":\"33.0\"}";
        Assert.Equal("4010", NetHelper.HttpWebRequestByPost<object>(url, json).Code);

        // Storing the login token in AppConfigHelper is all it takes for NetHelper to send it with
        // the next request.
        AppConfigHelper.GetInstance().Token = Post(LoginAs("kpy01", "123456", 2)).Datas.Token;
        var res = NetHelper.HttpWebRequestByPost<object>(url, json);
        Assert.Equal("0000", res.Code);
        Assert.Contains("33.0", res.Msg);
    }

    [Fact]
    public void TBSSFLBMReportsTheVersionToTheBackend()
    {
        PointAtBackend();
        AppConfigHelper.GetInstance().Token = Post(LoginAs("kpy01", "123456", 2)).Datas.Token;
        var trace = new StringWriter();
        var listener = new TextWriterTraceListener(trace);
        Trace.Listeners.Add(listener);
        try
        {
            new TBSSFLBM().Do(new TBSSFLBM_DATA { corpId = "c1", tax_mech_code = "m1", bmbbh = "34.0", nsrsbh = "91110000TEST", orgCode = "o1" });
            // The loop lets Do's report reach the trace after Do returns. It waits at most 100 ×
            // 50 ms = 5 seconds for a line naming TBSSFLBM.Do.
            for (int i = 0; i < 100 && !trace.ToString().Contains("TBSSFLBM.Do"); i++)
            {
                Thread.Sleep(50);
            }
            listener.Flush();
            Assert.Contains("Msg:已记录税号91110000TEST的编码表版本34.0", trace.ToString());
        }
        finally
        {
            // Removing the listener stops later tests from writing into this test's StringWriter.
            Trace.Listeners.Remove(listener);
        }
    }

    [Fact]
    public void DeviceConfigReadsBackWhatItSaved()
    {
        var device = new DeviceInfoData { NSRSBH = "91110000TEST", SKPBH = "661234567890" };
        DeviceConfig.Set(device, "InputFolder", new DeviceInputFolderSetting { FPDJ_DRPATH = @"D:\in", DZFPDJ_HXPATH = @"D:\back" });
        // The file goes under config beside the binaries, named tax number, device number, setting
        // name and .json, joined by dots.
        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config", "91110000TEST.661234567890.InputFolder.json")));
        var read = DeviceConfig.Get<DeviceInputFolderSetting>(device, "InputFolder");
        Assert.Equal(@"D:\in", read.FPDJ_DRPATH);
        Assert.Equal(@"D:\back", read.DZFPDJ_HXPATH);
        // A setting name that has no file reads back as null.
        Assert.Null(DeviceConfig.Get<DeviceInputFolderSetting>(device, "Missing"));
    }

    [Fact]
    public void HXConfigReadsAndWritesBase64Values()
    {
        string dir = Path.Combine(Path.GetTempPath(), "hx-" + Guid.NewGuid().ToString("N"));
        var device = new DeviceInfoData { NSRSBH = "91110000TEST", SKPBH = "661234567890", Directory = dir };
        // Before any Config.xml exists, Get returns an empty string.
        Assert.Equal("", HXConfig.Get(device, "Kpr"));

        string cfgDir = Path.Combine(dir, "91110000TEST.661234567890", "Config", "Common");
        Directory.CreateDirectory(cfgDir);
        // Values in Config.xml are Base64 of the UTF-16LE bytes (Encoding.Unicode) of the text,
        // stored in the value attribute of an element named after the key.
        string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes("张三"));
        File.WriteAllText(Path.Combine(cfgDir, "Config.xml"), "<Config><Kpr value=\"" + b64 + "\" /></Config>");
        Assert.Equal("张三", HXConfig.Get(device, "Kpr"));

        // Set replaces the value of an existing element (Kpr) and adds an element for a new key
        // (Fhr), both encoded the same way.
        HXConfig.Set(device, "Kpr", "李四");
        HXConfig.Set(device, "Fhr", "王五");
        Assert.Equal("李四", HXConfig.Get(device, "Kpr"));
        Assert.Equal("王五", HXConfig.Get(device, "Fhr"));
        Assert.Contains("<Fhr value=\"" + Convert.ToBase64String(Encoding.Unicode.GetBytes("王五")) + "\"", File.ReadAllText(Path.Combine(cfgDir, "Config.xml")));
        Directory.Delete(dir, true);
    }
}
