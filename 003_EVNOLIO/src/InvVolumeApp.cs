namespace EVNOLIO
{
    //卷种申请
    public class InvVolumeApp
    {
        /// <summary>
        /// Plain text fields only; nothing here validates them or enforces the either-or pairs.
        /// </summary>
        public string fplxdm;//发票类型代码
        public string fpdm;//发票代码
        public string qshm;//单张发票起始号码（二选一）
        public string zzhm;//最后发票号码
        public string fpfs;//发票份数（二选一）
        public string syfs;//剩余份数
        public string lgrq;//发票领购日期
        public string lgry;//发票领购人员
    }
}
