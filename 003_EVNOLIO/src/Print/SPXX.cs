/*
 * Names twenty-five line-item fields, implicitly numbered 0 to 24; FPKJ uses these members as
 * indexes into each Mxxx entry.
 */
namespace EVNOLIO.Print
{
    public enum SPXX
    {
        SPMC,
        SPBH,
        SPSM,
        GGXH,
        JLDW,
        DJ,
        SL,
        JE,
        SLV,
        SE,
        FPHXZ,
        HSJBZ,
        BZ,
        XH,
        XTHASH,
        BK2,
        BK3,
        BK4,
        BK5,
        BHSDJ,
        FLBM,
        XSYH,
        YHSM,
        LSLVBS,
        KCE
    }
}
