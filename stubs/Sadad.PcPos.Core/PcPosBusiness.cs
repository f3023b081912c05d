// Replacement for an outside library (Sadad.PcPos.Core) that no registry serves. It keeps the connection settings and
// the request fields, and sends each request to the terminal as one JSON object a line, over TCP or a serial port;
// the reply is the result's JSON, one line too.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sadad.PcPos.Core.Common;

namespace Sadad.PcPos.Core
{
    public class PcPosBusiness
    {
        const int CardInfoInterval = 500;
        readonly Dictionary<string, object> _fields = new Dictionary<string, object>();
        TaskCompletionSource<bool> _abort = new TaskCompletionSource<bool>();
        ManualResetEvent _cardInfoStop;

        public PcPosConnectionType ConnectionType { get; set; }
        public string IP { get; set; }
        public int Port { get; set; }
        public string ComPortName { get; set; }
        public string SerialNo { get; set; }
        public DeviceType DeviceType { get; set; }
        public int[] RetryTimeOut { get; set; } = { 5000, 5000, 5000 };
        public int[] ResponseTimeOut { get; set; } = { 180000, 5000, 5000 };
        public MagicData MagicData { get; set; }

        public string Amount
        {
            get { return _fields.TryGetValue("Amount", out var amount) ? (string)amount : null; }
            set { _fields["Amount"] = value; }
        }

        public event EventHandler<PosResult> OnSaleResult, OnBillPaymentResult, OnIdentifiedInquirySaleResult, OnGovernmentIdentifiedInquirySaleResult;
        public event EventHandler<PosCardInfoResult> OnCardInfoResult;
        public event EventHandler<PosReportResult> OnReportResult;
        public event EventHandler<PosDevice> OnPosDeviceInfoResult;
        public event EventHandler<PosAccount> OnAccountInfoResult;

        #region Request fields
        public bool SetOrderId(string orderId) => SetField("OrderId", orderId);
        public bool SetSaleId(string saleId) => SetField("SaleId", saleId);
        public bool SetCardInfo(string cardInfo) => SetField("CardInfo", cardInfo);
        public bool SetAdvertisement(string advertisement) => SetField("Advertisement", advertisement);
        public void ClearAdvertisement() => _fields.Remove("Advertisement");
        public bool SetThirdPartyAppCode(int appCode) => SetField("ThirdPartyAppCode", appCode);
        public void SetSearchParam(Dictionary<SearchParam, string> searchParams) => SetField("SearchParams", searchParams);
        public void SetReportInfo(int count, ReportTransactionType type) { _fields["ReportCount"] = count; _fields["ReportType"] = type; }

        public void SetBillInfo(string billId, string payId)
        {
            SetField("BillId", billId);
            SetField("PayId", payId);
        }

        public bool SetMultiAccountData(List<MultiAccountPosDivider> data, MultiAccountMode mode, out int result) =>
            SetDivision(data, data.ConvertAll(d => d.Value), mode, out result);

        public bool SetMultiAccountData(List<MultiAccountPosDividerEx> data, MultiAccountMode mode, out int result) =>
            SetDivision(data, data.ConvertAll(d => d.Value), mode, out result);

        public bool SetMultiAccountData(string terminalId, string merchantId, List<MultiAccountPosDividerEx> data, MultiAccountMode mode, out int result)
        {
            _fields["MultiAccountTerminalId"] = terminalId;
            _fields["MultiAccountMerchantId"] = merchantId;
            return SetMultiAccountData(data, mode, out result);
        }

        /// <summary>Keeps the division when every value is a number; result is the number of accounts divided.</summary>
        bool SetDivision(object data, List<string> values, MultiAccountMode mode, out int result)
        {
            result = 0;
            if (values.Exists(v => !decimal.TryParse(v, out _)))
                return false;
            _fields["MultiAccount"] = data;
            _fields["MultiAccountMode"] = mode;
            result = values.Count;
            return true;
        }

        bool SetField(string name, object value)
        {
            if (value == null || value as string == "")
                return false;
            _fields[name] = value;
            return true;
        }
        #endregion

        #region Requests
        public PosResult SyncSaleTransaction() => Send<PosResult>(Request("Sale"));
        public void AsyncSaleTransaction() => Async(Request("Sale"), OnSaleResult);
        public void MagicInquiry(string rrn) => Async(Request("MagicInquiry", new { Rrn = rrn }), OnSaleResult);
        public PosResult SyncBillPaymentTransaction() => Send<PosResult>(Request("BillPayment"));
        public void AsyncBillPaymentTransaction() => Async(Request("BillPayment"), OnBillPaymentResult);
        public PosResult SyncCommodityBasket() => Send<PosResult>(Request("CommodityBasket"));
        public void AsyncCommodityBasket() => Async(Request("CommodityBasket"), OnSaleResult);
        public PosResult SyncFoodSafety() => Send<PosResult>(Request("FoodSafety"));
        public void AsyncFoodSafety() => Async(Request("FoodSafety"), OnSaleResult);
        public PosResult SyncFixedDutyTransaction() => Send<PosResult>(Request("FixedDuty"));
        public void AsyncFixedDutyTransaction() => Async(Request("FixedDuty"), OnSaleResult);

        public PosResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId) =>
            Send<PosResult>(FixedDuty(providerId, serviceCode, count, orderId));

        public void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId) =>
            Async(FixedDuty(providerId, serviceCode, count, orderId), OnSaleResult);

        public PosResult SyncIdentifiedInquiryTransaction() => Send<PosResult>(Request("IdentifiedInquiry"));
        public void AsyncIdentifiedInquiryTransaction() => Async(Request("IdentifiedInquiry"), OnIdentifiedInquirySaleResult);
        public PosResult SyncGovernmentIdentifiedInquiryTransaction() => Send<PosResult>(Request("GovernmentIdentifiedInquiry"));
        public void AsyncGovernmentIdentifiedInquiryTransaction() => Async(Request("GovernmentIdentifiedInquiry"), OnGovernmentIdentifiedInquirySaleResult);

        public PosResult SyncGovernmentIdentifiedInquiryTransaction(string totalAmount, string saleId, SaleIdProvider saleIdProvider, string orderId, string advertisementData, int appCode) =>
            Send<PosResult>(GovernmentInquiry(totalAmount, saleId, saleIdProvider, orderId, advertisementData, appCode));

        public void AsyncGovernmentIdentifiedInquiryTransaction(string totalAmount, string saleId, SaleIdProvider saleIdProvider, string orderId, string advertisementData, int appCode) =>
            Async(GovernmentInquiry(totalAmount, saleId, saleIdProvider, orderId, advertisementData, appCode), OnGovernmentIdentifiedInquirySaleResult);

        public PosCardInfoResult SyncCardInfo() => Send<PosCardInfoResult>(Request("CardInfo"));
        public void AsyncCardInfo() => Async(Request("CardInfo"), OnCardInfoResult);
        public PosReportResult SyncTransactionReport() => Send<PosReportResult>(Request("Report"));
        public void AsyncTransactionReport() => Async(Request("Report"), OnReportResult);
        public PosReportResult SyncTransactionReportV2() => Send<PosReportResult>(Request("ReportV2"));
        public void AsyncTransactionReportV2() => Async(Request("ReportV2"), OnReportResult);
        public PosReportResult SyncSearch() => Send<PosReportResult>(Request("Search"));
        public void AsyncSearch() => Async(Request("Search"), OnReportResult);
        public PosDevice SyncGetPosDeviceInfo() => Send<PosDevice>(Request("DeviceInfo"));
        public void AsyncGetPosDeviceInfo() => Async(Request("DeviceInfo"), OnPosDeviceInfoResult);
        public PosAccount SyncGetAccounts() => Send<PosAccount>(Request("Accounts"));
        public void AsyncGetAccounts() => Async(Request("Accounts"), OnAccountInfoResult);

        /// <summary>Asks for card info until StopGettingCardInfo, raising OnCardInfoResult each time.</summary>
        public void StartGettingCardInfo()
        {
            var stop = _cardInfoStop = new ManualResetEvent(false);
            var request = Request("CardInfo");
            new Thread(() =>
            {
                do OnCardInfoResult?.Invoke(this, Send<PosCardInfoResult>(request));
                while (!stop.WaitOne(CardInfoInterval));
            }) { IsBackground = true }.Start();
        }

        public void StopGettingCardInfo() => _cardInfoStop?.Set();

        /// <summary>Ends the request under way: it comes back with the aborted status.</summary>
        public void AbortPcPosOperation() => _abort.TrySetResult(true);

        JObject FixedDuty(int providerId, int serviceCode, int count, string orderId) =>
            Request("FixedDuty", new { ProviderId = providerId, ServiceCode = serviceCode, Count = count, OrderId = orderId });

        JObject GovernmentInquiry(string totalAmount, string saleId, SaleIdProvider saleIdProvider, string orderId, string advertisementData, int appCode) =>
            Request("GovernmentIdentifiedInquiry", new { Amount = totalAmount, SaleId = saleId, saleIdProvider?.SaleIds, OrderId = orderId, Advertisement = advertisementData, ThirdPartyAppCode = appCode });

        /// <summary>The request: its type and the fields that are set, those given here over the kept ones.</summary>
        JObject Request(string type, object given = null)
        {
            var request = JObject.FromObject(_fields);
            if (given != null)
                request.Merge(JObject.FromObject(given));
            request["Type"] = type;
            if (DeviceType == DeviceType.Magic && MagicData != null)
                request["MagicData"] = JObject.FromObject(MagicData);
            return request;
        }

        void Async<T>(JObject request, EventHandler<T> handler) where T : PosReply, new() =>
            new Thread(() => handler?.Invoke(this, Send<T>(request))) { IsBackground = true }.Start();

        T Send<T>(JObject request) where T : PosReply, new()
        {
            var abort = _abort = new TaskCompletionSource<bool>();
            Stream stream = null;
            try
            {
                stream = Connect();
                if (stream == null)
                    return Failed<T>(PosReply.NoConnection, "No connection to the terminal");
                var line = Encoding.UTF8.GetBytes(request.ToString(Formatting.None) + "\n");
                stream.Write(line, 0, line.Length);
                var reply = new StreamReader(stream, Encoding.UTF8).ReadLineAsync();
                var done = Task.WaitAny(new Task[] { reply, abort.Task }, ResponseTimeOut[0]);
                if (done == 1)
                    return Failed<T>(PosReply.Aborted, "Aborted");
                if (done < 0 || reply.Result == null)
                    return Failed<T>(PosReply.NoReply, "No reply from the terminal in time");
                return JsonConvert.DeserializeObject<T>(reply.Result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return Failed<T>(PosReply.NoConnection, ex.Message);
            }
            finally
            {
                stream?.Dispose();
            }
        }

        /// <summary>Tries to connect once for each RetryTimeOut entry, waiting that long.</summary>
        Stream Connect()
        {
            foreach (var wait in RetryTimeOut)
            {
                try
                {
                    if (ConnectionType == PcPosConnectionType.SerialPort)
                    {
                        var serial = new SerialPort(ComPortName);
                        serial.Open();
                        return serial.BaseStream;
                    }
                    var client = new TcpClient();
                    if (client.ConnectAsync(IP, Port).Wait(wait))
                        return client.GetStream();
                    client.Close();
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                }
            }
            return null;
        }

        static T Failed<T>(int code, string why) where T : PosReply, new() => new T { PcPosStatusCode = code, PcPosStatus = why };
        #endregion
    }
}
