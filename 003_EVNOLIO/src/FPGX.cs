/*
 * Sends one FPGX request through Skpc_Old, taking nsrsbh and skpbh from an UploadState and fplx_dm
 * and mxjgmw from its first group, with fpqmz left empty.
 */
namespace EVNOLIO
{
    using System;
    using System.Runtime.CompilerServices;
    using EVNOLIO.Print;

    internal class FPGX
    {
        internal static void Operate(UploadState result, string skpkl)
        {
            try
            {
                Skpc_Old skpc = new Skpc_Old("FPGX", "发票更新", "<SKPC_KEY>");
                skpc.AddNode("nsrsbh", result.nsrsbh);
                skpc.AddNode("skpbh", result.skpbh);
                skpc.AddNode("skpkl", skpkl);
                // groupList[0] needs at least one group; an empty list throws here, and that throw
                // is also caught below.
                skpc.AddNode("fplxdm", result.groupList[0]["fplx_dm"]);
                skpc.AddNode("fpqmz", "");
                skpc.AddNode("scqrbw", result.groupList[0]["mxjgmw"]);
                skpc.Operate();
            }
            catch (Exception exception)
            {
                // Every failure becomes a plain Exception that carries only the original message
                // plus a fixed suffix naming this step.
                throw new Exception(exception.Message + "(发票更新)");
            }
        }
    }
}
