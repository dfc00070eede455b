/*
 * Mutable holder for three string properties, all null until set; nothing here validates them.
 */
namespace peldavik.windows.dzfp.Common
{
    /// <summary>
    /// 一台税控设备：纳税人识别号、税控盘编号与开票软件数据目录
    /// </summary>
    public class DeviceInfoData
    {
        public string NSRSBH { get; set; }
        public string SKPBH { get; set; }
        public string Directory { get; set; }
    }
}
