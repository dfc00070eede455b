/*
 * Lists four version values, V0 through V3, implicitly numbered 0 to 3.
 */
namespace EVNOLIO.Print
{
    internal enum JskFpmxVersion
    {
        V0,
        V1,
        V2,
        V3
    }
}
