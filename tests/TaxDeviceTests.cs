using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using EVNOLIO;
using EVNOLIO.Print;
using Microsoft.Win32;
using Xunit;

// Runs against stubs/taxdevice: tax number 911101087890123456, device 661234567890, device password
// 88888888, certificate password 12345678.
public class TaxDeviceTests
{
    const string Nsrsbh = "911101087890123456", Skpbh = "661234567890", Skpkl = "88888888", Cert = "12345678", Dzfp = "026";

    static Fpxx NewInvoice(string item, string quantity, string price, string rate, string je, string se)
    {
        var line = new Dictionary<SPXX, string>
        {
            [SPXX.FPHXZ] = "0", [SPXX.SPMC] = item, [SPXX.SPSM] = "", [SPXX.GGXH] = "", [SPXX.JLDW] = "个",
            [SPXX.SL] = quantity, [SPXX.DJ] = price, [SPXX.JE] = je, [SPXX.SLV] = rate, [SPXX.SE] = se,
            [SPXX.HSJBZ] = "0", [SPXX.FLBM] = "3040201000000000000", [SPXX.SPBH] = "", [SPXX.XSYH] = "0",
            [SPXX.LSLVBS] = "", [SPXX.YHSM] = "",
        };
        return new Fpxx
        {
            skpkl = Skpkl, certPassword = Cert, fplxdm = Dzfp, fplx = FPLX.DZFP, kplx = "0", tspzbz = "00",
            gfmc = "上海某某有限公司", hsslbs = "0", bmbbbh = "33.0", sLv = rate, je = je, se = se, kpr = "张三",
            Mxxx = new List<Dictionary<SPXX, string>> { line },
        };
    }

    static Fpxx Issue()
    {
        Fpxx fpxx = NewInvoice("打印纸", "3", "20", "13%", "60.00", "7.80");
        YYTaxDevice.Invoice(fpxx);
        return fpxx;
    }

    [Fact]
    public void CheckPasswordTellsWhichPasswordFailed()
    {
        Assert.Equal(CheckPasswordResult.Error_Success, YYTaxDevice.CheckPassword(Skpkl, Cert, Dzfp));
        Assert.Equal(CheckPasswordResult.Error_Skpkl, YYTaxDevice.CheckPassword("11111111", Cert, Dzfp));
        Assert.Equal(CheckPasswordResult.Error_CertPassword, YYTaxDevice.CheckPassword(Skpkl, "000000", Dzfp));
    }

    [Fact]
    public void InvoiceIsIssuedAndQueriedBackWithItsLines()
    {
        InvCodeNum before = YYTaxDevice.GetCurrentInvoice(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp);
        Fpxx fpxx = Issue();
        // The issued invoice takes the code and number that GetCurrentInvoice reported just
        // before.
        Assert.Equal(before.InvTypeCode, fpxx.fpdm);
        Assert.Equal(before.InvNum, fpxx.fphm);
        Assert.Equal(Skpbh, fpxx.skpbh);
        Assert.Equal("0", fpxx.fpzt);
        Assert.Equal(20, fpxx.jym.Length);
        Assert.NotEmpty(fpxx.qmz);

        Fpxx found = YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, fpxx.fpdm, fpxx.fphm);
        Assert.Equal(FPLX.DZFP, found.fplx);
        Assert.Equal(Nsrsbh, found.xfsh);
        Assert.Equal("上海某某有限公司", found.gfmc);
        Assert.Equal("60.00", found.je);
        Assert.Equal(fpxx.kprq, found.kprq);
        var line = Assert.Single(found.Mxxx);
        Assert.Equal("打印纸", line[SPXX.SPMC]);
        Assert.Equal("3", line[SPXX.SL]);
        // The rate comes back as the number 0.13 formatted with the current culture. Comparing
        // with (0.13).ToString() keeps the test independent of the decimal separator.
        Assert.Equal((0.13).ToString(), line[SPXX.SLV]);
        Assert.Equal((0.13).ToString(), found.sLv);
        // Lines are numbered from 1 in XH when queried back.
        Assert.Equal("1", line[SPXX.XH]);
        Assert.Null(found.Qdxx);
    }

    [Fact]
    public void StockShowsTheRollAndCountsDownAfterAnInvoice()
    {
        InvVolumeApp roll = Assert.Single(YYTaxDevice.GetInvVolumes(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp));
        Assert.Equal(Dzfp, roll.fplxdm);
        Issue();
        InvVolumeApp after = Assert.Single(YYTaxDevice.GetInvVolumes(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp));
        // syfs is the remaining count as a string; issuing one invoice lowers it by exactly one.
        Assert.Equal(int.Parse(roll.syfs) - 1, int.Parse(after.syfs));
    }

    [Fact]
    public void CancelVoidsTheInvoice()
    {
        Fpxx fpxx = Issue();
        YYTaxDevice.Cancel(fpxx);
        // Voiding marks the Fpxx as waste with fpzt "1" but leaves its amount at 60.00, and the
        // device's copy shows fpzt "1" too.
        Assert.True(fpxx.isWaste);
        Assert.Equal("1", fpxx.fpzt);
        Assert.Equal("60.00", fpxx.je);
        Assert.Equal("1", YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, fpxx.fpdm, fpxx.fphm).fpzt);
        // Voiding the same invoice a second time throws.
        Assert.Throws<Exception>(() => YYTaxDevice.Cancel(fpxx));
    }

    [Fact]
    public void PrintNeedsAnIssuedInvoice()
    {
        Fpxx fpxx = Issue();
        YYTaxDevice.Print(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, fpxx.fpdm, fpxx.fphm, "Printer1");
        // An invoice number the device never issued fails with the message 发票不存在.
        var ex = Assert.Throws<Exception>(() => YYTaxDevice.Print(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, fpxx.fpdm, "99999999", "Printer1"));
        Assert.Equal("发票不存在", ex.Message);
    }

    [Fact]
    public void UploadSendsWhatWaitsAndThenNothing()
    {
        Fpxx fpxx = Issue();
        // The count can exceed one because invoices issued by earlier tests in the same process
        // may also be waiting.
        Assert.True(YYTaxDevice.Upload(Nsrsbh, Skpbh, Skpkl, Cert, "127.0.0.1", "8001", Dzfp) >= 1);
        Assert.Equal("1", YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, fpxx.fpdm, fpxx.fphm).scbz);
        // Once uploaded, an invoice has scbz "1" and is not sent again, so a second upload returns
        // 0.
        Assert.Equal(0, YYTaxDevice.Upload(Nsrsbh, Skpbh, Skpkl, Cert, "127.0.0.1", "8001", Dzfp));
    }

    [Fact]
    public void UploadRealTimeMarksEveryConfirmedInvoiceUploaded()
    {
        string dir = Path.Combine(Path.GetTempPath(), "evnolio-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Registry.SetValue(@"HKEY_LOCAL_MACHINE\Software\Microsoft\Cryptography\Defaults\Provider\NISEC CSP V1.0", "Image Path", Path.Combine(dir, "NISEC_CSP.dll"));
        // This upload empties the queue first, so the real-time upload below counts exactly the
        // two invoices issued after it.
        YYTaxDevice.Upload(Nsrsbh, Skpbh, Skpkl, Cert, "127.0.0.1", "8001", Dzfp);
        Fpxx first = Issue(), second = Issue();

        Assert.Equal(2, YYTaxDevice.UploadRealTime(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, "5", "0", dir, "127.0.0.1", 8002, "/upload"));
        Assert.Equal("1", YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, first.fpdm, first.fphm).scbz);
        Assert.Equal("1", YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, second.fpdm, second.fphm).scbz);
        Assert.Equal(0, YYTaxDevice.UploadRealTime(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, "5", "0", dir, "127.0.0.1", 8002, "/upload"));
        // The log path is relative, so it resolves against the current directory of the test run.
        Assert.Contains("ZssLd.IsServerCanConnectEx returns:1", File.ReadAllText("log/upload.txt"));

        Issue();
        // A fresh invoice is issued before this call, and the wrong certificate password 000000
        // makes it fail with 证书口令错误.
        var ex = Assert.Throws<Exception>(() => YYTaxDevice.UploadRealTime(Nsrsbh, Skpbh, Skpkl, "000000", Dzfp, "5", "0", dir, "127.0.0.1", 8002, "/upload"));
        Assert.Equal("证书口令错误", ex.Message);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void RedInvoiceShowsOnTheBlueOne()
    {
        Fpxx blue = NewInvoice("书柜", "1", "500", "13%", "500.00", "65.00");
        blue.fplxdm = "004";
        YYTaxDevice.Invoice(blue);
        // ykfsje on the blue 004 invoice starts at 0.00.
        Assert.Equal("0.00", YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, "004", blue.fpdm, blue.fphm).ykfsje);

        Fpxx red = NewInvoice("书柜", "-1", "200", "13%", "-200.00", "-26.00");
        red.fplxdm = "004";
        red.kplx = "1";
        red.blueFpdm = blue.fpdm;
        red.blueFphm = blue.fphm;
        YYTaxDevice.Invoice(red);
        // After a red invoice (kplx "1") for -200.00 that names the blue code and number, the blue
        // invoice's ykfsje reads 200.00.
        Assert.Equal("200.00", YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, "004", blue.fpdm, blue.fphm).ykfsje);
    }

    [Fact]
    public void SetMarginSendsLeftPlusSix()
    {
        YYTaxDevice.SetMargin(Dzfp, "10", "5");
        string[] log = File.ReadAllLines("taxdevice.log");
        Assert.Contains("<top>5</top><left>16</left>", log[log.Length - 1]);
    }

    [Fact]
    public void RegistrationCodeIsRefused()
    {
        var ex = Assert.Throws<Exception>(() => YYTaxDevice.ImportRegistrationCode());
        // The device's error code travels in the exception's Data under BusinessCode.
        Assert.Equal("0000000A", ex.Data["BusinessCode"]);
    }

    [Fact]
    public void QueryRefusesATypeCodeItDoesNotKnow()
    {
        Fpxx fpxx = Issue();
        // Type code 005 is unknown, so Query fails with a message starting 发票类型错误.
        var ex = Assert.Throws<Exception>(() => YYTaxDevice.Query(Nsrsbh, Skpbh, Skpkl, Cert, "005", fpxx.fpdm, fpxx.fphm));
        Assert.StartsWith("发票类型错误", ex.Message);
    }

    [Fact]
    public void OperateFailedIsRaisedOnFailureButNotByCheckPassword()
    {
        var codes = new List<string>();
        OperateEventHandler handler = (s, e) => codes.Add(e.ErrCode);
        YYTaxDevice.OperateFailed += handler;
        try
        {
            // A failed password check returns its result without raising OperateFailed.
            YYTaxDevice.CheckPassword("11111111", Cert, Dzfp);
            Assert.Empty(codes);
            Assert.Throws<Exception>(() => YYTaxDevice.Print(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, "1", "2", "Printer1"));
            // A failing Print raises OperateFailed once, with the same 0000000A code.
            Assert.Equal(new[] { "0000000A" }, codes);
        }
        finally
        {
            YYTaxDevice.OperateFailed -= handler;
        }
        Assert.Throws<Exception>(() => YYTaxDevice.Print(Nsrsbh, Skpbh, Skpkl, Cert, Dzfp, "1", "2", "Printer1"));
        // After the handler is removed, the same failure adds nothing to the list.
        Assert.Single(codes);
    }

    [Fact]
    public void ExceptionFilterSortsDeviceMessages()
    {
        // Querying with device number 000000000000 fails in a way that ExceptionFilter turns into
        // NeedRestartException.
        Assert.Throws<NeedRestartException>(() => YYTaxDevice.Query(Nsrsbh, "000000000000", Skpkl, Cert, Dzfp, "1", "2"));
        Assert.Throws<NeedReinvoiceException>(() => ExceptionFilter.CreateInstance().Filter(new Exception("发票已用完")));
        var other = new InvalidOperationException("发票不存在");
        // An exception whose message matches no rule is rethrown as the very same object.
        Assert.Same(other, Assert.Throws<InvalidOperationException>(() => ExceptionFilter.CreateInstance().Filter(other)));
    }

    [Fact]
    public void ExceptionFilterThatFailedToLoadLoadsOnTheNextCall()
    {
        string config = Path.Combine(Path.GetDirectoryName(typeof(ExceptionFilter).Assembly.Location), "config", "SpecialException.xml");
        // Setting the private static _instance to null through reflection forces the next
        // CreateInstance to load the file again. Renaming that field breaks this test.
        typeof(ExceptionFilter).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        File.Move(config, config + ".off");
        try
        {
            // With SpecialException.xml moved away, loading fails with an IOException or a
            // subclass. The finally block puts the file back even if the assertion fails.
            Assert.ThrowsAny<IOException>(() => ExceptionFilter.CreateInstance());
        }
        finally
        {
            File.Move(config + ".off", config);
        }
        // The failed load was not kept as the instance, so this call loads the restored file and
        // the filter works again.
        Assert.Throws<NeedReinvoiceException>(() => ExceptionFilter.CreateInstance().Filter(new Exception("发票已用完")));
    }
}
