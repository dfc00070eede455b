/*
 * Sends a ZCMDR request through Skpc that carries one fixed zcmxx value and no caller input.
 */
namespace EVNOLIO
{
    internal class ZCMDR
    {
        public static void Operate()
        {
            Skpc skpc = new Skpc("ZCMDR", "注册码信息导入");
            skpc.AddNode("zcmxx", "<REGISTRATION_CODE>");
            skpc.Operate(true);
        }
    }
}
