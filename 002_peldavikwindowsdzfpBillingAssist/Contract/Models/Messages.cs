/*
 * Plain data classes for the login exchange: remembered credentials with two remember flags,
 * public key parts, the login request body and the returned token. None of them holds logic or
 * validation.
 */
namespace peldavik.windows.dzfp.Contract.Models
{
    /// <summary>
    /// 记住的登录信息（userinfo.json）
    /// </summary>
    public class UserInfo
    {
        public string Usercode { get; set; }
        public string Password { get; set; }
        public bool Rememberusercode { get; set; }
        public bool RememberPassword { get; set; }
    }

    /// <summary>
    /// 登录用的 RSA 公钥，十六进制
    /// </summary>
    public class PubKeyParam
    {
        public string Modules { get; set; }
        public string Exponent { get; set; }
    }

    public class LoginMsg
    {
        public string Account { get; set; }
        public string Password { get; set; }
        public string Srcapp { get; set; }
        public int Usertype { get; set; }
    }

    public class LoginResult
    {
        public string Token { get; set; }
    }
}
