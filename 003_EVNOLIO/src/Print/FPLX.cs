/*
 * Gives each FPLX member an explicit integer value, written in hex or decimal.
 */
namespace EVNOLIO.Print
{
    public enum FPLX
    {
        DZFP = 0x33,
        HYFP = 0x0B,
        JDCFP = 0x0C,
        JSFP = 0x29,
        PTFP = 2,
        ZYFP = 0
    }
}
