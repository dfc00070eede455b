using System.Collections.Generic;

namespace EVNOLIO.Print
{
    /// <summary>
    /// 发票信息：开具、查询、作废时在各操作之间传递的一张发票
    /// </summary>
    public class Fpxx
    {
        public string fplxdm;//发票类型代码
        public FPLX fplx;//发票种类
        public string kplx;//开票类型
        public string tspzbz;//特殊票种标志
        public string fpdm;//发票代码
        public string fphm;//发票号码
        public string fpzt;//发票状态
        public string scbz;//上传标志
        public string kprq;//开票日期
        public string ssyf;//所属月份
        public string skpbh;//税控盘编号
        public string skpkl;//税控盘口令
        public string certPassword;//证书口令
        public string kpjh;//开票机号
        public string swjgdm;//税务机关代码
        public string swjgmc;//税务机关名称
        public string xfsh;//销方税号
        public string xfmc;
        public string xfdzdh;
        public string xfyhzh;
        public string gfsh;//购方税号
        public string gfmc;
        public string gfdzdh;
        public string gfyhzh;
        public string bmbbbh;//编码表版本号
        public string hsslbs;//含税税率标识
        public string sLv;//综合税率
        public string je;//合计金额
        public string se;//合计税额
        public string jshj;//价税合计
        public string bz;//备注
        public string skr;//收款人
        public string fhr;//复核人
        public string kpr;//开票人
        public string jmbbh;//加密版本号
        public string zyspmc;//主要商品名称
        public string zyspsm;//主要商品税目
        public string tzdbh;//通知单编号
        public string blueFpdm;//原发票代码
        public string blueFphm;//原发票号码
        public string mw;//税控码
        public string jym;//校验码
        public string qmcs;//签名参数
        public string qmz;//签名值
        public string zfsj;//作废时间
        public string zfr;//作废人
        public string ykfsje;//已开负数金额
        public bool isWaste;//是否作废
        public List<Dictionary<SPXX, string>> Mxxx;//明细
        public List<Dictionary<SPXX, string>> Qdxx;//清单
        public List<Dictionary<SPXX, string>> Qtxm;//其他项目

        /// <summary>
        /// 与 skpbh 为同一个值
        /// </summary>
        public string Skpbh
        {
            get { return skpbh; }
            set { skpbh = value; }
        }
    }
}
