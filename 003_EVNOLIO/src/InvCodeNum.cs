/*
 * Pairs two public string fields, InvTypeCode and InvNum, in a value type.
 */
namespace EVNOLIO
{
    public struct InvCodeNum
    {
        public string InvTypeCode;
        public string InvNum;
    }
}
