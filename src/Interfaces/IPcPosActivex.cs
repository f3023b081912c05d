/*
 * Declares the dual interface through which a COM host drives the control. Properties hold
 * connection settings and request values, Set methods stage values before a request, and most
 * operations come in pairs: a Sync form that returns a result object and a void Async form. An
 * Async form can report only outside this interface, and the IComEvents parameters use the same
 * result classes that the Sync forms return. Because the interface is dual, its vtable follows
 * declaration order, so reordering or inserting members breaks compiled early-bound clients.
 */
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    /// <summary>What a host calls on the control: every public property and method of PcPosActivexControl.</summary>
    [Guid("0ABABC64-70CE-465F-BC6B-3246914CF1D5")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [ComVisible(true)]
    public interface IPcPosActivex
    {
        string LogPath { get; set; }
        string PcPosDllVersion { get; }
        string ComPortName { get; set; }
        /// <summary>
        /// ConnectionType and DeviceType are plain integers at this boundary, so a host passes
        /// numbers and the interface sets no range on them.
        /// </summary>
        int ConnectionType { get; set; }
        int DeviceType { get; set; }
        string Ip { get; set; }
        int Port { get; set; }
        string SerialNo { get; set; }
        string RetryTimeOut { get; set; }
        string ResponseTimeout { get; set; }
        string Amount { get; set; }

        bool SetOrderId(string orderId);
        bool SetSaleId(string saleId);
        bool SetCardInfo(string cardInfo);
        void SetBillInfo(string billId, string payId);
        bool SetMultiAccountData(string multiAccountValue, int multiAccountMode);
        bool SetMultiAccountDataWithIban(string terminalId, string merchantId, string multiAccountValue, int multiAccountMode);
        bool SetSearchParam(string listSearchCodeValue);
        void SetMagicData(string terminalId, string merchantId, string payId, string orderId);
        bool SetAdvertisementData(string advertisementData);
        bool SetThirdPartyAppCode(int appCode);
        void AbortOperation();
        PcPosCardInfo SyncCardInfo();
        void AsyncCardInfo();
        void StartGettingCardInfo();
        void StopGettingCardInfo();
        PcPosTransactionResult SyncSaleTransaction();
        void AsyncSaleTransaction();
        void AsyncSaleTransactionMagic();
        void InquiryTransactionMagic(string terminalId, string merchantId, string rrn);
        PcPosTransactionResult SyncBillPaymentTransaction();
        void AsyncBillPaymentTransaction();
        PcPosTransactionResult SyncCommodityBasket();
        void AsyncCommodityBasket();
        PcPosTransactionResult SyncFoodSafety();
        void AsyncFoodSafety();
        PcPosTransactionResult SyncFixedDutyTransaction();
        void AsyncFixedDutyTransaction();
        /// <summary>
        /// COM has no overloading, so the type library exporter gives this second declaration a
        /// decorated name, such as SyncFixedDutyTransaction_2, and that is the name a host binding
        /// through the type library sees.
        /// </summary>
        PcPosTransactionResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId);
        void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId);
        PcPosTransactionResult SyncInquiriedIdentifiedTransaction();
        void AsyncInquiriedIdentifiedTransaction();
        PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction();
        void AsyncGovernmentInquiriedIdentifiedTransaction();
        /// <summary>
        /// This overload and its Async partner below are decorated the same way as the fixed-duty
        /// overloads.
        /// </summary>
        PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId, string advertisementData, int appCode);
        void AsyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId, string advertisementData, int appCode);
        /// <summary>
        /// Count and type are passed with each call here, unlike Search, whose parameters are
        /// staged first with SetSearchParam.
        /// </summary>
        PcPosReportResult SyncTransactionReport(int count, int type);
        void AsyncTransactionReport(int count, int type);
        PcPosReportResult SyncTransactionReportV2(int count, int type);
        void AsyncTransactionReportV2(int count, int type);
        PcPosReportResult SyncSearch();
        void AsyncSearch();
        PcPosDeviceInfo SyncGetPosDeviceInfo();
        void AsyncGetPosDeviceInfo();
        PcPosAccountsInfo SyncGetAccounts();
        void AsyncGetAccounts();
        void PcPosSearchPos(int port, int timeout);
        void NewPcPos();
        string GetSerialPort();
    }
}
