// Stand-in for the sign-in and back-end web service that the helper (002) calls; the real service
// is not rebuilt. An HttpListener on 127.0.0.1 with the users of users.json beside it:
//   GET  /cas/v1/pubkey                            a fresh RSA key, modulus and exponent in hex
//   POST /cas/v1/mobile/user/mobilelogin           raw-RSA password check, a token on success
//   POST /bd/privateapi/taxmech/autoupdate/bmbbh   records a code table version, token required
// Usage: Backend.exe [port]   (default: the helper's default port)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Contract.Models;
using peldavik.windows.dzfp.Net.Rest;

/// <summary>
/// Keeps all state in memory for as long as the process runs. Each pubkey request makes a new key
/// pair and replaces the one before, so a login only succeeds if it was encrypted with the key from
/// the most recent pubkey request. A successful login adds a token that lasts until the process
/// stops. The bmbbh route accepts only such tokens and keeps the last version given for each tax
/// number.
/// </summary>
public class BackendServer
{
    class User
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public int Usertype { get; set; }
    }

    readonly HttpListener _listener = new HttpListener();
    readonly List<User> _users;
    readonly ConcurrentDictionary<string, string> _tokens = new ConcurrentDictionary<string, string>();
    readonly ConcurrentDictionary<string, string> _versions = new ConcurrentDictionary<string, string>();
    RSAParameters _key;

    public BackendServer(int port)
    {
        _users = JsonConvert.DeserializeObject<List<User>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "users.json")));
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    static void Main(string[] args)
    {
        int port = args.Length > 0 ? int.Parse(args[0]) : AppConfigHelper.DefaultPort;
        BackendServer server = new BackendServer(port);
        server.Start();
        Console.WriteLine($"back-end stand-in on http://127.0.0.1:{port}/");
        System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
    }

    public void Start()
    {
        _listener.Start();
        _listener.BeginGetContext(OnRequest, null);
    }

    public void Stop()
    {
        _listener.Close();
    }

    void OnRequest(IAsyncResult ar)
    {
        HttpListenerContext context;
        try
        {
            context = _listener.EndGetContext(ar);
            _listener.BeginGetContext(OnRequest, null);
        }
        catch (Exception)
        {
            return; // stopped
        }
        object reply;
        try
        {
            string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
            reply = Handle(context.Request.HttpMethod, context.Request.Url.AbsolutePath, context.Request.Headers[NetHelper.TokenHeader], body);
        }
        catch (Exception ex)
        {
            reply = Answer<object>("5000", ex.Message, null);
        }
        if (reply == null)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reply));
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.Close(bytes, false);
    }

    static CommonResponse<T> Answer<T>(string code, string msg, T datas)
    {
        return new CommonResponse<T> { Code = code, Msg = msg, Datas = datas };
    }

    object Handle(string method, string path, string token, string body)
    {
        if (method == "GET" && path == "/cas/v1/pubkey")
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(1024))
            {
                _key = rsa.ExportParameters(true);
            }
            return Answer("0000", "", new PubKeyParam { Modules = Hex(_key.Modulus), Exponent = Hex(_key.Exponent) });
        }
        if (method == "POST" && path == "/cas/v1/mobile/user/mobilelogin")
        {
            LoginMsg msg = JsonConvert.DeserializeObject<LoginMsg>(body);
            User user = _users.FirstOrDefault(u => u.Account == msg.Account && u.Usertype == msg.Usertype);
            if (user == null)
            {
                return Answer<LoginResult>("4004", "用户不存在", null);
            }
            if (_key.Modulus == null || Decrypt(msg.Password) != PasswordDigest(user.Password))
            {
                return Answer<LoginResult>("4001", "用户名或密码错误", null);
            }
            string newToken = Guid.NewGuid().ToString("N");
            _tokens[newToken] = user.Account;
            return Answer("0000", "登录成功", new LoginResult { Token = newToken });
        }
        if (method == "POST" && path == "/bd/privateapi/taxmech/autoupdate/bmbbh")
        {
            if (token == null || !_tokens.ContainsKey(token))
            {
                return Answer<object>("4010", "未登录或令牌无效", null);
            }
            Dictionary<string, string> data = JsonConvert.DeserializeObject<Dictionary<string, string>>(body);
            _versions[data["nsrsbh"]] = data["bmbbh"];
            return Answer<object>("0000", $"已记录税号{data["nsrsbh"]}的编码表版本{data["bmbbh"]}", null);
        }
        return null;
    }

    /// <summary>
    /// Reversed lowercase SHA-1 hex of the password, as the login window sends it.
    /// </summary>
    static string PasswordDigest(string password)
    {
        using (SHA1Managed sha1 = new SHA1Managed())
        {
            char[] hex = BitConverter.ToString(sha1.ComputeHash(Encoding.UTF8.GetBytes(password))).Replace("-", "").ToLower().ToCharArray();
            Array.Reverse(hex);
            return new string(hex);
        }
    }

    /// <summary>
    /// Raw RSA (no padding) with the last key handed out: m = c^d mod n.
    /// </summary>
    string Decrypt(string cipherHex)
    {
        BigInteger m = BigInteger.ModPow(Number(cipherHex), Number(Hex(_key.D)), Number(Hex(_key.Modulus)));
        byte[] bytes = m.ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
        return Encoding.UTF8.GetString(bytes);
    }

    static BigInteger Number(string hex)
    {
        return BigInteger.Parse("0" + hex, System.Globalization.NumberStyles.HexNumber);
    }

    static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "");
    }
}
