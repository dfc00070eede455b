/*
 * Generic envelope that NetHelper deserializes every reply into; Datas holds the typed payload.
 */
namespace peldavik.windows.dzfp.Net.Rest
{
    /// <summary>
    /// 后台接口的统一返回：Code 为 "0000" 时成功
    /// </summary>
    public class CommonResponse<T>
    {
        public string Code { get; set; }
        public string Msg { get; set; }
        public T Datas { get; set; }
    }
}
