/*
 * Lists twelve ZYFP_LX values, implicitly numbered from 0 through 11.
 */
namespace EVNOLIO.Print
{
    public enum ZYFP_LX
    {
        ZYFP,
        HYSY,
        SNY,
        SNY_DDZG,
        RLY,
        RLY_DDZG,
        XT_YCL,
        XT_CCP,
        NCP_XS,
        NCP_SG,
        JZ_50_15,
        CEZS
    }
}
