/*
 * Sends GET or POST requests with HttpWebRequest and adds the in-memory token from AppConfigHelper
 * when one is set. It reads the whole UTF-8 body into CommonResponse<T>. Both public methods go
 * through Send. Every exception there is traced and becomes null, whether from the network, an
 * HTTP error status or JSON parsing. Callers must therefore check for null before reading Code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using peldavik.windows.dzfp.Common.Helpers;

namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 调用后台 JSON 接口；请求失败时返回 null
    /// </summary>
    public static class NetHelper
    {
        /// <summary>
        /// 登录后携带令牌的请求头
        /// </summary>
        public const string TokenHeader = "token";

        public static CommonResponse<T> HttpWebRequestByGet<T>(string url)
        {
            return Send<T>(url, "GET", null);
        }

        public static CommonResponse<T> HttpWebRequestByPost<T>(string url, string json)
        {
            return Send<T>(url, "POST", json);
        }

        static CommonResponse<T> Send<T>(string url, string method, string json)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method;
                string token = AppConfigHelper.GetInstance().Token;
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers[TokenHeader] = token;
                }
                // Only POST passes a body. ContentLength must be set before GetRequestStream opens
                // the stream.
                if (json != null)
                {
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    request.ContentType = "application/json; charset=utf-8";
                    request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }
                // GetResponse throws a WebException for error status codes, so those replies also
                // end in the catch below.
                using (WebResponse response = request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    return JsonConvert.DeserializeObject<CommonResponse<T>>(reader.ReadToEnd());
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("NetHelper " + method + " " + url + " 失败:" + ex.Message);
                return null;
            }
        }
    }
}
