/*
 * Static facade in which each public method runs a fixed sequence of Operate calls. Most methods
 * pass any exception to ExceptionFilter.CreateInstance().Filter. Methods that return a value
 * rethrow after filtering. Invoice, Cancel, Print, SetMargin and ImportRegistrationCode do not
 * rethrow, so their callers see failures only through whatever Filter does. CheckPassword instead
 * maps failures to CheckPasswordResult values. The static constructor and uploadLog share a log
 * folder relative to the current working directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using EVNOLIO.Print;

namespace EVNOLIO
{
    /// <summary>
    /// 税控设备的对外入口：口令校验、开具、作废、查询、打印、上传、领购信息、页边距与注册码导入
    /// </summary>
    public static class YYTaxDevice
    {
        static YYTaxDevice()
        {
            // Skpc, Skpc_Old and uploadLog write into this folder.
            Directory.CreateDirectory("log");
        }

        internal static void uploadLog(string msg)
        {
            // Each call appends one line: a yyyyMMdd HH:mm:ss timestamp, four dashes, the message
            // and CRLF. The path uses a backslash separator.
            File.AppendAllText("log\\upload.txt", string.Format("{0}----{1}\r\n", DateTime.Now.ToString("yyyyMMdd HH:mm:ss"), msg));
        }

        /// <summary>
        /// Subscribing attaches the same handler to both Skpc and Skpc_Old, so it hears failures
        /// from either. Removing it needs the same delegate instance to detach it from both.
        /// </summary>
        public static event OperateEventHandler OperateFailed
        {
            add
            {
                Skpc.SkpcOperateFailed += value;
                Skpc_Old.SkpcOperateFailed += value;
            }
            remove
            {
                Skpc.SkpcOperateFailed -= value;
                Skpc_Old.SkpcOperateFailed -= value;
            }
        }

        /// <summary>
        /// 校验税控盘口令和证书口令，不触发 OperateFailed
        /// </summary>
        public static CheckPasswordResult CheckPassword(string skpkl, string certPassword, string fplxdm)
        {
            try
            {
                SKPXXCX skpxxcx;
                // Only an exception that carries a BusinessCode entry counts as a wrong password.
                // Any other exception escapes to the outer catch and gives Error_Unknown.
                try
                {
                    skpxxcx = SKPXXCX.Operate(skpkl, false);
                }
                catch (Exception ex) when (ex.Data.Contains("BusinessCode"))
                {
                    return CheckPasswordResult.Error_Skpkl;
                }
                try
                {
                    // This check must come second because it uses the nsrsbh and skpbh that
                    // SKPXXCX returned.
                    JKSJCX.Operate(skpxxcx.nsrsbh, skpxxcx.skpbh, skpkl, certPassword, fplxdm, false);
                }
                catch (Exception ex) when (ex.Data.Contains("BusinessCode"))
                {
                    return CheckPasswordResult.Error_CertPassword;
                }
                return CheckPasswordResult.Error_Success;
            }
            catch (Exception)
            {
                return CheckPasswordResult.Error_Unknown;
            }
        }

        /// <summary>
        /// 开具发票，再以票面比较查询回填状态、校验码和签名
        /// </summary>
        public static void Invoice(Fpxx fpxx)
        {
            try
            {
                SKPXXCX.Operate(fpxx);
                FPKJ.Operate(fpxx);
                FPCX.Operate(fpxx);
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
            }
        }

        public static void Cancel(Fpxx fpxx)
        {
            try
            {
                // isWaste is set before FPZF runs and stays true on the caller's object even if
                // FPZF fails.
                fpxx.isWaste = true;
                FPZF.Operate(fpxx);
                FPCX.Operate(fpxx);
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
            }
        }

        public static Fpxx Query(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm, string fpdm, string fphm)
        {
            try
            {
                return FPCX.Operate(nsrsbh, skpbh, skpkl, certPassword, fplxdm, fpdm, fphm);
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
                throw;
            }
        }

        public static void Print(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm, string fpdm, string fphm, string printerName)
        {
            try
            {
                FPDY.Operate(nsrsbh, skpbh, skpkl, certPassword, fplxdm, fpdm, fphm, printerName);
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
            }
        }

        /// <summary>
        /// 上传未上传的发票，返回上传结果张数
        /// </summary>
        public static int Upload(string nsrsbh, string skpbh, string skpkl, string certPassword, string svrIp, string svrPort, string fplxdm)
        {
            try
            {
                FPCXWSC fpcxwsc = FPCXWSC.Operate(nsrsbh, skpbh, skpkl, certPassword, fplxdm);
                // The unuploaded counts are summed; for example, 3 + 1 passes 4 to FPSC. A total
                // of 0 or less returns 0 without contacting the server.
                int fpzs = fpcxwsc.wscfpzs + fpcxwsc.wsczffpzs;
                if (fpzs <= 0)
                {
                    return 0;
                }
                FPSC.Operate(nsrsbh, skpbh, skpkl, certPassword, svrIp, svrPort, fplxdm, fpzs);
                // The result is fpjgzs from FPSCJG, not the count that was sent.
                return FPSCJG.Operate(nsrsbh, skpbh, skpkl, certPassword, svrIp, svrPort, fplxdm).fpjgzs;
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
                throw;
            }
        }

        /// <summary>
        /// 实时上传：取出待上传明细，经 SSL 发往税局，再以返回的确认报文更新税控盘
        /// </summary>
        public static int UploadRealTime(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm, string fpzs, string czlx, string directory, string ip, int port, string servicePath)
        {
            try
            {
                FPSC fpsc = FPSC.Operate(nsrsbh, skpbh, skpkl, fplxdm, fpzs, czlx);
                // When fpsc.fpzs is 0 or less, nothing is sent and that count is returned
                // directly.
                if (fpsc.fpzs > 0)
                {
                    // ZssLd is configured through static members, so these values stay set for
                    // later calls and are shared by any concurrent caller. They must be assigned
                    // before SetParamWrapper and PostFileWrapper run.
                    ZssLd.IP_Address = ip;
                    ZssLd.Port = port;
                    ZssLd.Service_Path = servicePath;
                    ZssLd.SetParamWrapper(directory, certPassword);
                    string reply = ZssLd.PostFileWrapper(fpsc.fpmx, directory);
                    UploadState state = new UploadState();
                    // The reply string is parsed into UploadState, which FPGX then applies with
                    // skpkl.
                    state.Load(reply);
                    FPGX.Operate(state, skpkl);
                }
                return fpsc.fpzs;
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
                throw;
            }
        }

        public static List<InvVolumeApp> GetInvVolumes(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm)
        {
            try
            {
                GPXXCX gpxxcx = GPXXCX.Operate(nsrsbh, skpbh, skpkl, certPassword, fplxdm);
                List<InvVolumeApp> volumes = new List<InvVolumeApp>();
                // Each dictionary must hold all seven keys read below. A missing key throws
                // KeyNotFoundException, which is filtered and rethrown. fplxdm comes from the
                // GPXXCX result, not from the parameter.
                foreach (Dictionary<string, string> fpd in gpxxcx.fpdxx)
                {
                    volumes.Add(new InvVolumeApp
                    {
                        fplxdm = gpxxcx.fplxdm,
                        fpdm = fpd["fpdm"],
                        qshm = fpd["qshm"],
                        zzhm = fpd["zzhm"],
                        fpfs = fpd["fpfs"],
                        syfs = fpd["syfs"],
                        lgrq = fpd["lgrq"],
                        lgry = fpd["lgry"]
                    });
                }
                return volumes;
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
                throw;
            }
        }

        public static InvCodeNum GetCurrentInvoice(string nsrsbh, string skpbh, string skpkl, string certPassword, string fplxdm)
        {
            try
            {
                GPXXCX gpxxcx = GPXXCX.Operate(nsrsbh, skpbh, skpkl, certPassword, fplxdm);
                // dqfpdm and dqfphm are copied into InvTypeCode and InvNum unchanged.
                return new InvCodeNum { InvTypeCode = gpxxcx.dqfpdm, InvNum = gpxxcx.dqfphm };
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
                throw;
            }
        }

        public static void SetMargin(string fplxdm, string left, string top)
        {
            try
            {
                YBJSZ.Operate(fplxdm, left, top);
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
            }
        }

        public static void ImportRegistrationCode()
        {
            try
            {
                ZCMDR.Operate();
            }
            catch (Exception ex)
            {
                ExceptionFilter.CreateInstance().Filter(ex);
            }
        }
    }
}
