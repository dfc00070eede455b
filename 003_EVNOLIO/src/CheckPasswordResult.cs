/*
 * Lists four outcomes, Error_Skpkl through Error_Success, implicitly numbered 0 to 3.
 */
namespace EVNOLIO
{
    public enum CheckPasswordResult
    {
        Error_Skpkl,
        Error_CertPassword,
        Error_Unknown,
        Error_Success
    }
}
