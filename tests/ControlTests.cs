/*
 * Runs every job of PcPosActivexControl against Terminal objects served in this process, through
 * the control's sync calls and their async twins. The static constructor routes console output
 * into Requests, and LastRequest reads the last line of it, which the tests treat as the request
 * JSON the terminal received. Each test object calls NewPcPos, points the control at Device on
 * loopback and funnels every result event into _events. Next then takes the events in the order
 * they were raised, waiting up to five seconds for each.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using PcPosActivex;
using PcPosActivex.Interfaces;
using PosTerminal;
using Sadad.PcPos.Core;
using Xunit;

/// <summary>The control's jobs, each through PcPosActivexControl after NewPcPos(), against stand-in terminals in this process.</summary>
public class ControlTests
{
    /// <summary>
    /// Terminals are built with Card, but approved results must carry Masked, so AssertApproved
    /// also checks that the middle digits are hidden.
    /// </summary>
    const string Card = "6037991234567890", Masked = "603799******7890";
    /// <summary>
    /// Static because the console is process-wide; every test shares this one buffer, so
    /// LastRequest holds only while tests of this class run one at a time, as xUnit runs tests of
    /// one class by default.
    /// </summary>
    static readonly StringWriter Requests = new StringWriter();
    /// <summary>
    /// Slow is built with one more argument and is used only where a reply must not arrive within a
    /// few hundred ms (Abort, NoReply).
    /// </summary>
    static readonly Terminal Device, Slow;
    /// <summary>
    /// A BlockingCollection lets handlers raised on other threads add while Next blocks on TryTake.
    /// </summary>
    readonly BlockingCollection<Tuple<string, object>> _events = new BlockingCollection<Tuple<string, object>>();
    readonly PcPosActivexControl _control = new PcPosActivexControl();

    static ControlTests()
    {
        // Synchronized, because the terminals and the control's background jobs may write to the
        // console concurrently.
        Console.SetOut(TextWriter.Synchronized(Requests));
        Device = new Terminal("0", "SN1", "T1", "M1", Card, "IR01,IR02");
        Slow = new Terminal("0", "SN2", "T2", "M2", Card, "IR01", "3000");
    }

    public ControlTests()
    {
        _control.NewPcPos();
        // With Ip and Port this sends every job to Device; ConfigureTheControl shows that values
        // out of range leave the setting unchanged.
        _control.ConnectionType = 1;
        _control.Ip = IPAddress.Loopback.ToString();
        _control.Port = Device.Port;
        _control.Amount = "1000";
        // Each handler tags its result with a name, so Next fails if a different event arrives
        // first, not only if none arrives.
        _control.OnSaleResultEvent += r => Raised("Sale", r);
        _control.OnBillPaymentResultEvent += r => Raised("BillPayment", r);
        _control.OnInquiriedIdentifiedResultEvent += r => Raised("InquiriedIdentified", r);
        _control.OnGovernmentInquiriedIdentifiedResultEvent += r => Raised("GovernmentInquiriedIdentified", r);
        _control.OnCardInfoResultEvent += r => Raised("CardInfo", r);
        _control.OnReportResultEvent += r => Raised("Report", r);
        _control.OnPosDeviceInfoResultEvent += r => Raised("PosDeviceInfo", r);
        _control.OnAccountInfoResultEvent += r => Raised("AccountInfo", r);
        _control.OnPosDiscoveryEvent += r => Raised("PosDiscovery", r);
    }

    void Raised(string name, object result) => _events.Add(Tuple.Create(name, result));

    T Next<T>(string name)
    {
        Assert.True(_events.TryTake(out var raised, 5000), "no " + name + " event");
        Assert.Equal(name, raised.Item1);
        // The cast throws if the event carries another result type, which fails the test as well.
        return (T)raised.Item2;
    }

    /// <summary>
    /// Trim drops the trailing newline first: for "a\nb\n" the split gives "a","b" and Last is "b",
    /// not an empty string.
    /// </summary>
    static string LastRequest() => Requests.ToString().Trim().Split('\n').Last();

    static string NewId() => Guid.NewGuid().ToString("N");

    static void AssertApproved(PcPosTransactionResult result)
    {
        Assert.Equal(0, result.PcPosStatusCode);
        Assert.Equal(Terminal.Approved, result.ResponseCode);
        Assert.Equal(Masked, result.CardNo);
    }

    /// <summary>
    /// Only the sync call's request is checked for its Type; the async call is judged by the result
    /// on the named event alone.
    /// </summary>
    void AssertTransaction(string type, Func<PcPosTransactionResult> sync, Action async, string raised)
    {
        AssertApproved(sync());
        Assert.Contains("\"Type\":\"" + type + "\"", LastRequest());
        async();
        AssertApproved(Next<PcPosTransactionResult>(raised));
    }

    [Fact]
    public void ConfigureTheControl()
    {
        _control.ConnectionType = 0;
        // 7 is rejected, so the earlier 0 stays; likewise the non-numeric part of RetryTimeOut
        // reads back as 0.
        _control.ConnectionType = 7;
        Assert.Equal(0, _control.ConnectionType);
        _control.RetryTimeOut = "abc,2000";
        Assert.Equal("0,2000", _control.RetryTimeOut);
        Assert.Equal(typeof(PcPosActivexControl).Assembly.GetName().Version.ToString(), _control.PcPosDllVersion);
    }

    [Fact]
    public void Sale()
    {
        var order = NewId();
        // Each setter returns true once it accepts its input; these values stay on the control for
        // the async call too.
        Assert.True(_control.SetOrderId(order) && _control.SetSaleId("s1") && _control.SetCardInfo("c1"));
        Assert.True(_control.SetAdvertisementData("ad") && _control.SetThirdPartyAppCode(7));
        var sale = _control.SyncSaleTransaction();
        AssertApproved(sale);
        Assert.Equal(new[] { order, "s1", "T1" }, new[] { sale.OrderId, sale.SaleId, sale.TerminalId });
        Assert.Contains("\"Advertisement\":\"ad\",\"ThirdPartyAppCode\":7", LastRequest());
        _control.AsyncSaleTransaction();
        // The order id is still set from before, so the async sale echoes the same order.
        Assert.Equal(order, Next<PcPosTransactionResult>("Sale").OrderId);
    }

    [Fact]
    public void MultiAccountSale()
    {
        // Mode 0 with Index:Value pairs becomes the MultiAccount list with numeric indexes; mode 1
        // with IBAN:Value pairs writes MultiAccountMode 1.
        Assert.True(_control.SetMultiAccountData("1:400,2:600", 0));
        AssertApproved(_control.SyncSaleTransaction());
        Assert.Contains("\"MultiAccount\":[{\"Index\":1,\"Value\":\"400\"},{\"Index\":2,\"Value\":\"600\"}]", LastRequest());
        Assert.True(_control.SetMultiAccountData("IR01:40,IR02:60", 1));
        AssertApproved(_control.SyncSaleTransaction());
        Assert.Contains("{\"Iban\":\"IR02\",\"Value\":\"60\"}],\"MultiAccountMode\":1", LastRequest());
        Assert.True(_control.SetMultiAccountDataWithIban("T1", "M1", "IR01:400,IR02:600", 0));
        AssertApproved(_control.SyncSaleTransaction());
        Assert.Contains("\"MultiAccountTerminalId\":\"T1\",\"MultiAccountMerchantId\":\"M1\"", LastRequest());
    }

    [Fact]
    public void BillPayment()
    {
        _control.SetBillInfo("b1", "p1");
        var bill = _control.SyncBillPaymentTransaction();
        Assert.Equal(new[] { "b1", "p1" }, new[] { bill.BillId, bill.PayId });
        AssertTransaction("BillPayment", _control.SyncBillPaymentTransaction, _control.AsyncBillPaymentTransaction, "BillPayment");
    }

    /// <summary>
    /// CommodityBasket, FoodSafety and FixedDuty report through the Sale event, not an event of
    /// their own.
    /// </summary>
    [Fact]
    public void CommodityBasket() => AssertTransaction("CommodityBasket", _control.SyncCommodityBasket, _control.AsyncCommodityBasket, "Sale");

    [Fact]
    public void FoodSafety() => AssertTransaction("FoodSafety", _control.SyncFoodSafety, _control.AsyncFoodSafety, "Sale");

    [Fact]
    public void FixedDuty()
    {
        AssertTransaction("FixedDuty", _control.SyncFixedDutyTransaction, _control.AsyncFixedDutyTransaction, "Sale");
        // This overload takes provider id, service code, count and order id, and the first three
        // appear in the request in that order.
        Assert.Equal("o1", _control.SyncFixedDutyTransaction(1, 2, 3, "o1").OrderId);
        Assert.Contains("\"ProviderId\":1,\"ServiceCode\":2,\"Count\":3", LastRequest());
        _control.AsyncFixedDutyTransaction(1, 2, 3, "o2");
        Assert.Equal("o2", Next<PcPosTransactionResult>("Sale").OrderId);
    }

    [Fact]
    public void IdentifiedInquiry() =>
        AssertTransaction("IdentifiedInquiry", _control.SyncInquiriedIdentifiedTransaction, _control.AsyncInquiriedIdentifiedTransaction, "InquiriedIdentified");

    [Fact]
    public void GovernmentIdentifiedInquiry()
    {
        AssertTransaction("GovernmentIdentifiedInquiry", _control.SyncGovernmentInquiriedIdentifiedTransaction,
            _control.AsyncGovernmentInquiriedIdentifiedTransaction, "GovernmentInquiriedIdentified");
        // Both row:id:amount ("1:s9:5000") and id:amount ("s8:4000") are accepted; with several
        // rows the amounts add up, 2000 + 3000 = 5000, and each row's amount is sent as a decimal
        // (3000.0).
        var one = _control.SyncGovernmentInquiriedIdentifiedTransaction("1:s9:5000", "o1", "", 0);
        Assert.Equal(new[] { "s9", "5000", "o1" }, new[] { one.SaleId, one.Amount, one.OrderId });
        one = _control.SyncGovernmentInquiriedIdentifiedTransaction("s8:4000", "o3", "", 0);
        Assert.Equal(new[] { "s8", "4000" }, new[] { one.SaleId, one.Amount });
        _control.AsyncGovernmentInquiriedIdentifiedTransaction("s7:3000", "o4", "", 0);
        Assert.Equal("s7", Next<PcPosTransactionResult>("GovernmentInquiriedIdentified").SaleId);
        _control.AsyncGovernmentInquiriedIdentifiedTransaction("1:s1:2000,s2:3000", "o2", "ad", 3);
        var several = Next<PcPosTransactionResult>("GovernmentInquiriedIdentified");
        AssertApproved(several);
        Assert.Equal("5000", several.Amount);
        Assert.Contains("\"Id\":\"s2\",\"Amount\":3000.0", LastRequest());
    }

    [Fact]
    public void CardInfo()
    {
        Assert.Equal(Masked, _control.SyncCardInfo().CardNo);
        _control.AsyncCardInfo();
        Assert.Equal(Masked, Next<PcPosCardInfo>("CardInfo").CardNo);
        // Between Start and Stop the card is read repeatedly: 1200 ms gives at least two CardInfo
        // events, and once 300 ms have passed after Stop the count must not grow for a further
        // second.
        _control.StartGettingCardInfo();
        Thread.Sleep(1200);
        _control.StopGettingCardInfo();
        Thread.Sleep(300);
        var count = _events.Count;
        Thread.Sleep(1000);
        Assert.True(count >= 2);
        Assert.Equal(count, _events.Count);
    }

    [Fact]
    public void TransactionReport()
    {
        // Three sales with fresh order ids; a report of 2 rows then returns the two newest, newest
        // first.
        var orders = Enumerable.Range(0, 3).Select(_ => NewId()).ToArray();
        foreach (var order in orders)
        {
            _control.SetOrderId(order);
            _control.SyncSaleTransaction();
        }
        string[] Orders(PcPosReportResult report) => report.Reports.Select(r => r.OrderId).ToArray();
        var newest = new[] { orders[2], orders[1] };
        Assert.Equal(newest, Orders(_control.SyncTransactionReport(2, 0)));
        Assert.Equal(newest, Orders(_control.SyncTransactionReportV2(2, 0)));
        _control.AsyncTransactionReport(2, 0);
        Assert.Equal(newest, Orders(Next<PcPosReportResult>("Report")));
        _control.AsyncTransactionReportV2(2, 0);
        Assert.Equal(newest, Orders(Next<PcPosReportResult>("Report")));
    }

    [Fact]
    public void Search()
    {
        var order = NewId();
        _control.SetOrderId(order);
        var sale = _control.SyncSaleTransaction();
        _control.SetOrderId(NewId());
        var other = _control.SyncSaleTransaction();
        // The prefix selects the SearchParam value: 0 searches by OrderId and 1 by Rrn, and each
        // search must match exactly one sale.
        Assert.True(_control.SetSearchParam("0:" + order));
        Assert.Equal(sale.Rrn, Assert.Single(_control.SyncSearch().Reports).Rrn);
        Assert.True(_control.SetSearchParam("1:" + other.Rrn));
        _control.AsyncSearch();
        Assert.Equal(other.TraceNumber, Assert.Single(Next<PcPosReportResult>("Report").Reports).TraceNumber);
    }

    [Fact]
    public void TerminalInfo()
    {
        var device = _control.SyncGetPosDeviceInfo();
        Assert.Equal(new[] { "SN1", "T1", "M1" }, new[] { device.SerialNo, device.TerminalId, device.MerchantId });
        _control.AsyncGetPosDeviceInfo();
        Assert.Equal(Device.Port, Next<PcPosDeviceInfo>("PosDeviceInfo").Port);
    }

    [Fact]
    public void TerminalAccounts()
    {
        // The accounts "IR01,IR02" given to Device come back numbered from 1 as index:IBAN pairs.
        Assert.Equal("1:IR01,2:IR02", _control.SyncGetAccounts().Accounts);
        _control.AsyncGetAccounts();
        Assert.Equal("1:IR01,2:IR02", Next<PcPosAccountsInfo>("AccountInfo").Accounts);
    }

    [Fact]
    public void MagicTerminal()
    {
        // The control's Amount is copied into MagicData; an inquiry by the sale's Rrn returns the
        // same trace number, again on the Sale event.
        _control.Amount = "2500";
        _control.SetMagicData("T9", "M9", "pay", "req");
        _control.AsyncSaleTransactionMagic();
        var sale = Next<PcPosTransactionResult>("Sale");
        AssertApproved(sale);
        Assert.Contains("\"MagicData\":{\"Amount\":\"2500\",\"TerminalId\":\"T9\",\"MerchantId\":\"M9\",\"BillNo\":\"pay\",\"RequestId\":\"req\"}", LastRequest());
        _control.InquiryTransactionMagic("T9", "M9", sale.Rrn);
        Assert.Equal(sale.TraceNumber, Next<PcPosTransactionResult>("Sale").TraceNumber);
    }

    [Fact]
    public async Task Abort()
    {
        // Slow has not answered after 500 ms, so the abort falls while the sale is still waiting;
        // it must end within a second with status Aborted.
        _control.Port = Slow.Port;
        var sale = Task.Run(() => _control.SyncSaleTransaction());
        Thread.Sleep(500);
        _control.AbortOperation();
        Assert.Same(sale, await Task.WhenAny(sale, Task.Delay(1000)));
        Assert.Equal(PosReply.Aborted, (await sale).PcPosStatusCode);
        _control.AsyncSaleTransaction();
        Thread.Sleep(500);
        _control.AbortOperation();
        Assert.Equal(PosReply.Aborted, Next<PcPosTransactionResult>("Sale").PcPosStatusCode);
    }

    [Fact]
    public void DiscoverTerminals()
    {
        int port;
        // Binding to port 0 picks a free UDP port, which is released at once so that both
        // terminals can listen on it for the probe.
        using (var probe = new UdpClient(0))
            port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        var first = new Terminal("0", "SNA", "TA", "MA", Card, "IR01", "0", port.ToString());
        var second = new Terminal("0", "SNB", "TB", "MB", Card, "IR01", "0", port.ToString());
        _control.PcPosSearchPos(port, 1000);
        // The discovery event carries a JSON array; replies may arrive in either order, so they
        // are sorted by serial number before comparing.
        var devices = JArray.Parse(Next<string>("PosDiscovery")).OrderBy(d => (string)d["SerialNo"]).ToArray();
        Assert.Equal(new[] { "SNA", "SNB" }, devices.Select(d => (string)d["SerialNo"]));
        // Each reply gives the terminal's own job port, not the discovery port.
        Assert.Equal(new[] { first.Port, second.Port }, devices.Select(d => (int)d["Port"]));
        first.Stop();
        second.Stop();
    }

    /// <summary>
    /// The control lists the serial port names joined by commas in the order GetPortNames returns
    /// them.
    /// </summary>
    [Fact]
    public void SerialPorts() => Assert.Equal(string.Join(",", SerialPort.GetPortNames()), _control.GetSerialPort());

    [Fact]
    public void SafeForScripting()
    {
        var safety = (IObjectSafety)_control;
        var riid = typeof(IPcPosActivex).GUID;
        Assert.Equal(0, safety.GetInterfaceSafetyOptions(ref riid, out var supported, out var enabled));
        // 3 is the two IObjectSafety flags, safe for untrusted callers and for untrusted data; 0
        // is S_OK.
        Assert.Equal(new[] { 3, 3 }, new[] { supported, enabled });
        Assert.Equal(0, safety.SetInterfaceSafetyOptions(ref riid, 1, 1));
    }

    [Fact]
    public void FailedCallsAreLogged()
    {
        // Only text appended after this length is checked, so entries left by earlier tests cannot
        // match.
        var before = File.Exists(_control.LogPath) ? File.ReadAllText(_control.LogPath).Length : 0;
        // "a:b:c:d" has four parts: the sync call throws, while the async call returns without
        // throwing, and each leaves its stack trace in the log.
        Assert.Throws<ArgumentOutOfRangeException>(() => _control.SyncGovernmentInquiriedIdentifiedTransaction("a:b:c:d,1:2", "o", "", 0));
        _control.AsyncGovernmentInquiriedIdentifiedTransaction("a:b:c:d,1:2", "o", "", 0);
        var log = File.ReadAllText(_control.LogPath).Substring(before);
        Assert.Contains("at PcPosActivex.PcPosActivexControl.SyncGovernmentInquiriedIdentifiedTransaction", log);
        Assert.Contains("at PcPosActivex.PcPosActivexControl.AsyncGovernmentInquiriedIdentifiedTransaction", log);
    }

    [Fact]
    public void MistakesComeOutAsTheCodeSays()
    {
        // A pair without a colon, a non-numeric value, an empty order id and a search parameter
        // without a prefix are each refused with false.
        Assert.False(_control.SetMultiAccountData("1-5000", 0));
        Assert.False(_control.SetMultiAccountData("1:abc", 0));
        Assert.False(_control.SetOrderId(""));
        Assert.False(_control.SetSearchParam("x"));
        _control.Amount = "12a";
        // A malformed amount is still sent: the terminal answers, so the status is 0, and it
        // declines with its own response code.
        var declined = _control.SyncSaleTransaction();
        Assert.Equal(0, declined.PcPosStatusCode);
        Assert.Equal(Terminal.Declined, declined.ResponseCode);
        Assert.Single(_control.SyncTransactionReport(1, 7).Reports);
        _control.InquiryTransactionMagic("T9", "M9", "999999999999");
        Assert.Equal(Terminal.NotFound, Next<PcPosTransactionResult>("Sale").ResponseCode);
    }

    [Fact]
    public void FailuresComeBackAsAStatus()
    {
        // Starting and stopping a listener on port 0 yields a port that nobody is listening on.
        var nobody = new TcpListener(IPAddress.Loopback, 0);
        nobody.Start();
        _control.Port = ((IPEndPoint)nobody.LocalEndpoint).Port;
        nobody.Stop();
        _control.RetryTimeOut = "200,200";
        var watch = Stopwatch.StartNew();
        Assert.Equal(PosReply.NoConnection, _control.SyncSaleTransaction().PcPosStatusCode);
        _control.AsyncSaleTransaction();
        Assert.Equal(PosReply.NoConnection, Next<PcPosTransactionResult>("Sale").PcPosStatusCode);
        // Both failures together must come back within 3 s under the 200,200 RetryTimeOut.
        Assert.True(watch.ElapsedMilliseconds < 3000);
        _control.Port = Slow.Port;
        // Slow accepts the connection but does not answer within 300 ms, which gives NoReply
        // rather than NoConnection.
        _control.ResponseTimeout = "300";
        Assert.Equal(PosReply.NoReply, _control.SyncSaleTransaction().PcPosStatusCode);
    }
}
