/*
 * Builds one invoice from the command line and drives it through the YYTaxDevice facade. The steps
 * are password checks, stock lookup, issue, query, print, upload, void, real-time upload, a second
 * upload, margins and registration-code import. Every step goes through Run, so a failure is
 * printed and the next step still runs. Steps after Invoice read fpdm, fphm, xfsh and skpbh from
 * the same fpxx object, so they rely on whatever Invoice left there.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EVNOLIO;
using EVNOLIO.Print;
using Microsoft.Win32;

// Usage: TaxDeviceExample.exe <buyer> <item> <quantity> <unit price> <tax rate, e.g. 13%>
// Runs against the tax device on this machine (stubs/taxdevice where there is no device), with the
// stand-in's passwords.
class Program
{
    /// <summary>
    /// Fixed device identity and passwords used for every call; the same Fplxdm is also written
    /// into the invoice.
    /// </summary>
    const string Nsrsbh = "911101087890123456", Skpbh = "661234567890", Skpkl = "88888888", CertPassword = "12345678", Fplxdm = "026";

    static int Main(string[] args)
    {
        if (args.Length != 5)
        {
            Console.WriteLine("usage: TaxDeviceExample <buyer> <item> <quantity> <unit price> <tax rate>");
            return 2;
        }
        // The CSP path that the device's installer writes; the real-time upload reads it.
        string dir = Path.Combine(Path.GetTempPath(), "taxdevice-example");
        Directory.CreateDirectory(dir);
        // Registry.SetValue creates the key when it is missing. Writing under HKEY_LOCAL_MACHINE
        // normally needs administrator rights.
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Cryptography\Defaults\Provider\NISEC CSP V1.0", "Image Path", Path.Combine(dir, "NISEC_CSP.dll"));
        // The handler is attached before any device call, so no OperateFailed raised during the
        // run is missed.
        YYTaxDevice.OperateFailed += (s, e) => Console.WriteLine("  OperateFailed: " + e.ErrCode + " " + e.ErrMessage);

        Console.WriteLine("CheckPassword: " + YYTaxDevice.CheckPassword(Skpkl, CertPassword, Fplxdm));
        // Only the certificate password differs from the first call, so this line shows how
        // CheckPassword reports that case.
        Console.WriteLine("CheckPassword (wrong certificate password): " + YYTaxDevice.CheckPassword(Skpkl, "000000", Fplxdm));

        Fpxx fpxx = NewInvoice(args);
        Run("Stock", () =>
        {
            foreach (InvVolumeApp v in YYTaxDevice.GetInvVolumes(Nsrsbh, Skpbh, Skpkl, CertPassword, Fplxdm))
            {
                Console.WriteLine("  {0} {1} {2}-{3}, {4} left", v.fplxdm, v.fpdm, v.qshm, v.zzhm, v.syfs);
            }
            InvCodeNum next = YYTaxDevice.GetCurrentInvoice(Nsrsbh, Skpbh, Skpkl, CertPassword, Fplxdm);
            Console.WriteLine("  next: {0} {1}", next.InvTypeCode, next.InvNum);
        });
        Run("Invoice", () =>
        {
            YYTaxDevice.Invoice(fpxx);
            Console.WriteLine("  issued {0} {1} at {2}, status {3}, check code {4}", fpxx.fpdm, fpxx.fphm, fpxx.kprq, fpxx.fpzt, fpxx.jym);
        });
        Run("Query", () =>
        {
            Fpxx found = YYTaxDevice.Query(fpxx.xfsh, fpxx.skpbh, Skpkl, CertPassword, Fplxdm, fpxx.fpdm, fpxx.fphm);
            Console.WriteLine("  {0} {1} seller {2} {3}, buyer {4}", found.fpdm, found.fphm, found.xfsh, found.xfmc, found.gfmc);
            foreach (Dictionary<SPXX, string> line in found.Mxxx)
            {
                Console.WriteLine("  line {0}: {1} x{2} @ {3} = {4}, rate {5}, tax {6}", line[SPXX.XH], line[SPXX.SPMC], line[SPXX.SL], line[SPXX.DJ], line[SPXX.JE], line[SPXX.SLV], line[SPXX.SE]);
            }
            Console.WriteLine("  amount {0}, tax {1}, total {2}, uploaded {3}", found.je, found.se, found.jshj, found.scbz);
        });
        Run("Print", () => YYTaxDevice.Print(fpxx.xfsh, fpxx.skpbh, Skpkl, CertPassword, Fplxdm, fpxx.fpdm, fpxx.fphm, "Printer1"));
        Run("Upload", () => Console.WriteLine("  results: " + YYTaxDevice.Upload(fpxx.xfsh, fpxx.skpbh, Skpkl, CertPassword, "127.0.0.1", "8001", Fplxdm)));
        Run("Cancel", () =>
        {
            // zfr is copied from kpr before Cancel, and Cancel sets isWaste on fpxx. The later
            // UploadRealTime and second Upload therefore run after the void.
            fpxx.zfr = fpxx.kpr;
            YYTaxDevice.Cancel(fpxx);
            Console.WriteLine("  status {0}, voided at {1}", fpxx.fpzt, fpxx.zfsj);
        });
        Run("UploadRealTime", () => Console.WriteLine("  invoices: " + YYTaxDevice.UploadRealTime(fpxx.xfsh, fpxx.skpbh, Skpkl, CertPassword, Fplxdm, "10", "0", dir, "127.0.0.1", 8002, "/upload")));
        Run("Upload", () => Console.WriteLine("  results: " + YYTaxDevice.Upload(fpxx.xfsh, fpxx.skpbh, Skpkl, CertPassword, "127.0.0.1", "8001", Fplxdm)));
        Run("SetMargin", () => YYTaxDevice.SetMargin(Fplxdm, "10", "5"));
        Run("ImportRegistrationCode", () => YYTaxDevice.ImportRegistrationCode());
        return 0;
    }

    static Fpxx NewInvoice(string[] args)
    {
        // Worked example: quantity 2, price 10.5 and tax rate 13% give rate 13 / 100 = 0.13, je
        // 21.00, se 2.73 and jshj 23.73. A rate without %, such as 0.13, is divided by 1.
        decimal quantity = decimal.Parse(args[2], CultureInfo.InvariantCulture);
        decimal price = decimal.Parse(args[3], CultureInfo.InvariantCulture);
        decimal rate = decimal.Parse(args[4].TrimEnd('%'), CultureInfo.InvariantCulture) / (args[4].EndsWith("%") ? 100 : 1);
        // Math.Round on decimal rounds halves to even, so an amount of 0.125 becomes 0.12.
        decimal je = Math.Round(quantity * price, 2), se = Math.Round(je * rate, 2);
        // SLV, and sLv below, receive the raw fifth argument such as 13%, not the parsed rate.
        var line = new Dictionary<SPXX, string>
        {
            [SPXX.FPHXZ] = "0", [SPXX.SPMC] = args[1], [SPXX.SPSM] = "", [SPXX.GGXH] = "", [SPXX.JLDW] = "",
            [SPXX.SL] = args[2], [SPXX.DJ] = args[3], [SPXX.JE] = je.ToString("0.00"), [SPXX.SLV] = args[4],
            [SPXX.SE] = se.ToString("0.00"), [SPXX.HSJBZ] = "0", [SPXX.FLBM] = "3040201000000000000", [SPXX.SPBH] = "",
            [SPXX.XSYH] = "0", [SPXX.LSLVBS] = "", [SPXX.YHSM] = "",
        };
        return new Fpxx
        {
            skpkl = Skpkl, certPassword = CertPassword, fplxdm = Fplxdm, fplx = FPLX.DZFP, kplx = "0", tspzbz = "00",
            gfmc = args[0], gfsh = "", hsslbs = "0", bmbbbh = "33.0", sLv = args[4], je = je.ToString("0.00"),
            se = se.ToString("0.00"), jshj = (je + se).ToString("0.00"), kpr = "张三", zyspmc = args[1],
            Mxxx = new List<Dictionary<SPXX, string>> { line },
        };
    }

    /// <summary>
    /// ok is printed only when no exception reaches Run. Invoice, Print, Cancel, SetMargin and
    /// ImportRegistrationCode do not rethrow inside YYTaxDevice, so ok after those steps does not
    /// prove they worked.
    /// </summary>
    static void Run(string name, Action action)
    {
        try
        {
            Console.WriteLine(name + ":");
            action();
            Console.WriteLine("  ok");
        }
        catch (Exception ex)
        {
            Console.WriteLine("  {0}: {1}", ex.GetType().Name, ex.Message);
        }
    }
}
