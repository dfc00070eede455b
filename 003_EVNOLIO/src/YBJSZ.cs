/*
 * Sends fplxdm, top and left through Skpc, adding 6 to left first: for example, "10" is sent as
 * "16".
 */
namespace EVNOLIO
{
    class YBJSZ
    {
        internal static void Operate(string fplxdm,string left, string top)
        {
            Skpc skpc = new Skpc("YBJSZ", "页边距设置");
            skpc.AddNode("fplxdm", fplxdm);
            skpc.AddNode("top", top);
            skpc.AddNode("left", (double.Parse(left) + 6).ToString());
            skpc.Operate();
        }
    }
}
