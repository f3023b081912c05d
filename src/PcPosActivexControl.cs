/*
 * Exposes a POS terminal library to COM/ActiveX hosts as a scriptable control that forwards
 * configuration and transaction calls to one PcPosBusiness instance. A host must call NewPcPos
 * first, because it creates that instance and subscribes the private result handlers. Flat strings
 * (comma-separated lists of colon-separated fields) are parsed here into the library's typed
 * objects. Most operations come in a Sync form, which wraps the library result and rethrows after
 * logging, and an Async form, which logs and swallows errors and later delivers results through
 * handlers that re-raise them as COM-visible events.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using PcPosActivex.Interfaces;
using Sadad.PcPos.Core;
using Sadad.PcPos.Core.Common;
using System.Security.Policy;
using Microsoft.Win32;

#endregion
namespace PcPosActivex
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("24AF1275-4E31-4F79-AD99-80AD5945066A")]
    [ProgId("PcPosActivex.PcPosActivexControl")]
    [ComSourceInterfaces(typeof(IComEvents))]
    [ComDefaultInterface(typeof(IPcPosActivex))]
    [ComVisible(true)]
    public partial class PcPosActivexControl : IPcPosActivex
    {

        #region Members
        /// <summary>
        /// Created only in NewPcPos; the constructor leaves it null. Every property accessor and
        /// method that dereferences it needs NewPcPos to have run first.
        /// </summary>
        PcPosBusiness _pcPos;
        /// <summary>
        /// Replaced by a fresh discovery object on each PcPosSearchPos call.
        /// </summary>
        PcPosDiscovery _pcPosSearch;
        #endregion

        #region PcPos Properties
        public string LogPath { get; set; }

        public string PcPosDllVersion
        {
            // Reports the version of the assembly containing this control, not the version of the
            // core library it wraps.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
        }

        public string ComPortName
        {
            get { return _pcPos.ComPortName; }
            set { _pcPos.ComPortName = value; }
        }

        public int ConnectionType
        {
            // Maps the library enum to the COM integer: 0 for SerialPort, 1 for any other
            // connection type.
            get { return (_pcPos.ConnectionType == PcPosConnectionType.SerialPort) ? 0 : 1; }

            set
            {
                // Only 0 and 1 are recognised. Any other value leaves the current connection type
                // unchanged without an error.
                if (value == 0)
                {
                    _pcPos.ConnectionType = PcPosConnectionType.SerialPort;
                }
                else if (value == 1)
                {
                    _pcPos.ConnectionType = PcPosConnectionType.Network;
                }
            }
        }

        public int DeviceType
        {
            get { return (int)_pcPos.DeviceType; }
            // Unchecked cast: any integer is stored, whether or not it names a DeviceType member.
            set { _pcPos.DeviceType = (DeviceType)value; }
        }

        public string Ip
        {
            get { return _pcPos.IP; }
            set { _pcPos.IP = value; }
        }


        public int Port
        {
            get { return _pcPos.Port; }
            set { _pcPos.Port = value; }
        }

        public string SerialNo
        {
            get { return _pcPos.SerialNo; }
            set { _pcPos.SerialNo = value; }
        }

        public string RetryTimeOut
        {
            get
            {
                try
                {
                    // Produces a comma-joined list such as "5000,5000,5000". If _pcPos or its
                    // array is null, ConvertAll throws and the catch returns the default string
                    // without logging.
                    return string.Join(",", Array.ConvertAll(_pcPos.RetryTimeOut, IntToString));
                }
                catch (Exception)
                {
                    return "5000,5000,5000";
                }
            }

            set
            {
                try
                {
                    // Expects comma-separated milliseconds. StringToInt turns each unparsable
                    // piece into 0, so "5000, x,3000" becomes {5000, 0, 3000}. A null value
                    // throws, is logged, and the three-element default is stored instead.
                    var arr = value.Split(',');
                    _pcPos.RetryTimeOut = Array.ConvertAll(arr, StringToInt);
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    _pcPos.RetryTimeOut = new[] { 5000, 5000, 5000 };
                }
            }
        }

        public string ResponseTimeout
        {
            get
            {
                try
                {
                    // Unlike RetryTimeOut, a failure here is logged before the default
                    // "180000,5000,5000" is returned.
                    return string.Join(",", Array.ConvertAll(_pcPos.ResponseTimeOut, IntToString));
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    return "180000,5000,5000";
                }
            }

            set
            {
                try
                {
                    // Parsed the same way as RetryTimeOut. A null value is logged and replaced by
                    // the default {180000, 5000, 5000}.
                    var arr = value.Split(',');
                    _pcPos.ResponseTimeOut = Array.ConvertAll(arr, StringToInt);
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                    _pcPos.ResponseTimeOut = new[] { 180000, 5000, 5000 };
                }
            }
        }

        public string Amount
        {
            // Passed through as a string. SetMagicData copies whatever value is here at the moment
            // it is called.
            get { return _pcPos.Amount; }
            set { _pcPos.Amount = value; }
        }

        #endregion

        #region Ctor
        public PcPosActivexControl()
        {
            // Sets the log file to a path under the user's roaming ApplicationData folder.
            LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sadad\PcPos\Log\PcPosActivexLog.Dat";
            // Appending "\..\" to the file path makes the check refer to the folder that contains
            // the log file. CreateDirectory then builds every missing level of that folder.
            if (!Directory.Exists(LogPath + @"\..\"))
            {
                Directory.CreateDirectory(LogPath + @"\..\");
            }
        }
        #endregion

        #region Event Declaration

        /// <summary>
        /// Hidden from COM. Hosts receive the event through the IComEvents source interface
        /// declared on the class.
        /// </summary>
        [ComVisible(false)]
        public delegate void PcPosDiscoveryEvent(string serialize);

        public event PcPosDiscoveryEvent OnPosDiscoveryEvent;

        [ComVisible(false)]
        private void OnPosDiscovery(object sender, DiscoveryResult pcPosDeviceList)
        {
            try
            {
                var value = JsonConvert.SerializeObject(pcPosDeviceList.Devices);
                if (OnPosDiscoveryEvent != null)
                {
                    OnPosDiscoveryEvent(value);
                }
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Shared signature for the four transaction result events below, each raised by its own
        /// private handler.
        /// </summary>
        [ComVisible(false)]
        public delegate void PcPosResultEvent(PcPosTransactionResult pResult);

        public event PcPosResultEvent OnSaleResultEvent;
        public event PcPosResultEvent OnBillPaymentResultEvent;
        public event PcPosResultEvent OnInquiriedIdentifiedResultEvent;
        public event PcPosResultEvent OnGovernmentInquiriedIdentifiedResultEvent;

        [ComVisible(false)]
        private void OnSaleResult(object sender, PosResult e)
        {
            try
            {
                var result = new PcPosTransactionResult(e);
                OnSaleResultEvent?.Invoke(result);
                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnBillPaymentResult(object sender, PosResult e)
        {
            try
            {
                var result = new PcPosTransactionResult(e);
                OnBillPaymentResultEvent?.Invoke(result);
                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnInquiriedIdentifiedResult(object sender, PosResult e)
        {
            try
            {
                var result = new PcPosTransactionResult(e);
                OnInquiriedIdentifiedResultEvent?.Invoke(result);
                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        private void OnGovernmentInquiriedIdentifiedResult(object sender, PosResult e)
        {
            try
            {
                var result = new PcPosTransactionResult(e);
                OnGovernmentInquiriedIdentifiedResultEvent?.Invoke(result);
                ResetFields();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        public delegate void PcPosCardInfoResultEvent(PcPosCardInfo pCardInfo);

        public event PcPosCardInfoResultEvent OnCardInfoResultEvent;

        [ComVisible(false)]
        private void OnCardInfoResult(object sender, PosCardInfoResult e)
        {
            try
            {
                var result = new PcPosCardInfo(e);
                OnCardInfoResultEvent?.Invoke(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        public delegate void PcPosReportResultEvent(PcPosReportResult pReports);

        public event PcPosReportResultEvent OnReportResultEvent;

        [ComVisible(false)]
        private void OnReportResult(object sender, PosReportResult e)
        {
            try
            {
                var result = new PcPosReportResult(e);
                OnReportResultEvent?.Invoke(result);
            }
            catch (Exception ex)
            {
                // On failure, subscribers still get an event: a result holding a single empty
                // PcPosReport that carries the original status code and order id.
                Utility.LogPcPos(ex);
                var result = new PcPosReportResult(new[] { new PcPosReport() });
                result.PcPosStatusCode = e.PcPosStatusCode;
                result.OrderId = e.OrderId;
                OnReportResultEvent?.Invoke(result);
            }
        }

        [ComVisible(false)]
        public delegate void PcPosDeviceInfoResultEvent(PcPosDeviceInfo pDeviceInfo);

        public event PcPosDeviceInfoResultEvent OnPosDeviceInfoResultEvent;

        [ComVisible(false)]
        private void OnPosDeviceInfoResult(object sender, PosDevice e)
        {
            try
            {
                var result = new PcPosDeviceInfo(e);
                OnPosDeviceInfoResultEvent?.Invoke(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        [ComVisible(false)]
        public delegate void PcPosAccountsInfoResultEvent(PcPosAccountsInfo pAccountsInfo);

        public event PcPosAccountsInfoResultEvent OnAccountInfoResultEvent;

        [ComVisible(false)]
        private void OnAccountInfoResult(object sender, PosAccount e)
        {
            try
            {
                var result = new PcPosAccountsInfo(e);
                OnAccountInfoResultEvent?.Invoke(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        #endregion

        #region Method Implements
        /// <summary>
        /// The setters from here down to SetBillInfo forward straight to the library without a try
        /// block. Unlike most methods below, a library exception reaches the COM caller unlogged.
        /// </summary>
        public bool SetOrderId(string orderId)
        {
            return _pcPos.SetOrderId(orderId);
        }
        public bool SetSaleId(string saleId)
        {
            return _pcPos.SetSaleId(saleId);
        }
        public bool SetCardInfo(string cardInfo)
        {
            return _pcPos.SetCardInfo(cardInfo);
        }
        public void SetBillInfo(string billId, string payId)
        {
            _pcPos.SetBillInfo(billId, payId);
        }

        public bool SetMultiAccountData(string multiAccountValue, int multiAccountMode)
        {
            try
            {
                var data = new List<MultiAccountPosDivider>();
                var ibanData = new List<MultiAccountPosDividerEx>();
                // Only the start of the whole string is checked. If it starts with "IR" in any
                // letter case, every entry is treated as IBAN:value; otherwise every entry is
                // index:value.
                var isIbanNumber = multiAccountValue.StartsWith("IR", StringComparison.InvariantCultureIgnoreCase);
                // Example: "1:1000,2:2500" becomes two dividers, Index 1 with Value "1000" and
                // Index 2 with Value "2500". An entry without ':' throws IndexOutOfRangeException
                // and a non-numeric index throws FormatException. Both, and a null string, end in
                // the catch and return false.
                foreach (var str in multiAccountValue.Split(','))
                {
                    if (isIbanNumber)
                    {
                        ibanData.Add(new MultiAccountPosDividerEx
                        {
                            Iban = str.Split(':')[0],
                            Value = str.Split(':')[1]
                        });
                    }
                    else
                    {
                        data.Add(new MultiAccountPosDivider
                        {
                            Index = int.Parse(str.Split(':')[0]),
                            Value = str.Split(':')[1]
                        });
                    }
                }
                if (isIbanNumber)
                {
                    int result;
                    // The library's out result code is discarded. Only its boolean return reaches
                    // the caller.
                    return _pcPos.SetMultiAccountData(ibanData, (MultiAccountMode)multiAccountMode, out result);
                }
                else
                {
                    int result;
                    return _pcPos.SetMultiAccountData(data,
                                                           (MultiAccountMode)multiAccountMode, out result);
                }

            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        public bool SetMultiAccountDataWithIban(string terminalId, string merchantId, string multiAccountValue, int multiAccountMode)
        {
            try
            {
                // Same IBAN:value format as the IBAN branch of SetMultiAccountData, with no prefix
                // test. Each entry is taken as IBAN:value, and the terminal and merchant ids are
                // passed alongside.
                var arr = multiAccountValue.Split(',');
                var data = new List<MultiAccountPosDividerEx>();
                foreach (var str in arr)
                {
                    data.Add(new MultiAccountPosDividerEx
                    {
                        Iban = str.Split(':')[0],
                        Value = str.Split(':')[1]
                    });
                }

                int result;
                return _pcPos.SetMultiAccountData(terminalId, merchantId, data, (MultiAccountMode)multiAccountMode, out result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }


        public bool SetSearchParam(string listSearchCodeValue)
        {
            try
            {
                // Empty pieces are dropped, so a trailing or doubled comma is ignored. For
                // example, "1:abc,3:xyz," yields two entries.
                var arr = listSearchCodeValue.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var data = new Dictionary<SearchParam, string>();
                foreach (string i in arr)
                {
                    var dataArr = i.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    // Each code is cast unchecked to SearchParam. A repeated code makes
                    // Dictionary.Add throw ArgumentException, and a missing value throws
                    // IndexOutOfRangeException. Either way the method returns false and nothing is
                    // passed to the library.
                    data.Add((SearchParam)int.Parse(dataArr[0]), dataArr[1]);
                }
                _pcPos.SetSearchParam(data);
                return true;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }

        /// <summary>
        /// Setting value of magic object
        /// </summary>
        public void SetMagicData(string terminalId, string merchantId, string payId, string orderId)
        {
            try
            {
                // Builds a new MagicData that replaces any previous one. The amount comes from the
                // Amount property at call time, so Amount must be set before this call.
                var magicData = new MagicData();
                magicData.Amount = _pcPos.Amount;
                magicData.TerminalId = terminalId;
                magicData.MerchantId = merchantId;
                // payId is stored as BillNo and orderId as RequestId.
                magicData.BillNo = payId;
                magicData.RequestId = orderId;
                _pcPos.MagicData = magicData;
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public bool SetAdvertisementData(string advertisementData)
        {
            try
            {
                // Clears before setting so a previous advertisement does not linger when the new
                // one is rejected. A false return then means no advertisement is set.
                _pcPos.ClearAdvertisement();
                return _pcPos.SetAdvertisement(advertisementData);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }
        public bool SetThirdPartyAppCode(int appCode)
        {
            try
            {
                return _pcPos.SetThirdPartyAppCode(appCode);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                return false;
            }
        }
        public void AbortOperation()
        {
            // Forwarded unguarded: an exception here reaches the COM caller without being logged.
            _pcPos.AbortPcPosOperation();
        }

        public PcPosCardInfo SyncCardInfo()
        {
            try
            {
                // Blocks until the library returns. The bare throw rethrows with the original
                // stack after logging, so COM callers see the failure.
                var result = _pcPos.SyncCardInfo();
                return new PcPosCardInfo(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncCardInfo()
        {
            try
            {
                // Returns immediately. The result arrives later through OnCardInfoResult, and a
                // failure to start is only logged.
                _pcPos.AsyncCardInfo();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public void StartGettingCardInfo()
        {
            try
            {
                // Start and Stop are forwarded as a pair. Card data from this mode is delivered,
                // if at all, through the library's card info event.
                _pcPos.StartGettingCardInfo();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public void StopGettingCardInfo()
        {
            try
            {
                _pcPos.StopGettingCardInfo();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public PcPosTransactionResult SyncSaleTransaction()
        {
            try
            {
                // Sync pattern: the library result is wrapped as PcPosTransactionResult, and
                // errors are logged, then rethrown.
                var result = _pcPos.SyncSaleTransaction();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncSaleTransaction()
        {
            try
            {
                // Async pattern: the outcome arrives through OnSaleResult, and startup errors are
                // logged only.
                _pcPos.AsyncSaleTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public void AsyncSaleTransactionMagic()
        {
            try
            {
                // Changes the shared DeviceType on _pcPos, so it stays Magic for later operations
                // until the host sets DeviceType again.
                _pcPos.DeviceType = Sadad.PcPos.Core.DeviceType.Magic;
                // Reassigns the port name to its own current value after the device type has been
                // switched, so the property setter runs again with the new device type in place.
                _pcPos.ComPortName = _pcPos.ComPortName;
                _pcPos.AsyncSaleTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }

        }

        public void InquiryTransactionMagic(string terminalId, string merchantId, string rrn)
        {
            try
            {
                // Replaces any MagicData set by SetMagicData with one holding only terminal and
                // merchant ids, so Amount, BillNo and RequestId from earlier calls are dropped.
                var magicData = new MagicData();
                magicData.TerminalId = terminalId;
                magicData.MerchantId = merchantId;
                _pcPos.MagicData = magicData;
                _pcPos.DeviceType = Sadad.PcPos.Core.DeviceType.Magic;
                _pcPos.ComPortName = _pcPos.ComPortName;
                // Also leaves DeviceType set to Magic. The rrn is handed to the library as given.
                _pcPos.MagicInquiry(rrn);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }

        }

        public PcPosTransactionResult SyncBillPaymentTransaction()
        {
            try
            {
                // Bill info should be set through SetBillInfo before calling. This method only
                // forwards and wraps.
                var result = _pcPos.SyncBillPaymentTransaction();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }

        }
        public void AsyncBillPaymentTransaction()
        {
            try
            {
                // Results come through OnBillPaymentResult.
                _pcPos.AsyncBillPaymentTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }

        }

        public PcPosTransactionResult SyncCommodityBasket()
        {
            try
            {
                // Same Sync and Async pattern as the sale methods. The library raises no event for
                // these, so only the Sync form returns a result here.
                var result = _pcPos.SyncCommodityBasket();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncCommodityBasket()
        {
            try
            {
                _pcPos.AsyncCommodityBasket();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public PcPosTransactionResult SyncFoodSafety()
        {
            try
            {
                // Same Sync and Async pattern as the commodity basket methods.
                var result = _pcPos.SyncFoodSafety();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        public void AsyncFoodSafety()
        {
            try
            {
                _pcPos.AsyncFoodSafety();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public PcPosTransactionResult SyncFixedDutyTransaction()
        {
            try
            {
                // This overload uses whatever state was set earlier on _pcPos. The overload below
                // passes provider, service code, count and order id explicitly.
                var result = _pcPos.SyncFixedDutyTransaction();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncFixedDutyTransaction()
        {
            try
            {
                _pcPos.AsyncFixedDutyTransaction();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }

        }
        public PcPosTransactionResult SyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            try
            {
                // All four arguments are forwarded unchanged. No range checks are done here.
                var result = _pcPos.SyncFixedDutyTransaction(providerId, serviceCode, count, orderId);
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncFixedDutyTransaction(int providerId, int serviceCode, int count, string orderId)
        {
            try
            {
                // Async counterpart of the explicit-argument overload.
                _pcPos.AsyncFixedDutyTransaction(providerId, serviceCode, count, orderId);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        /// <summary>
        /// Sync Inquiried Identified Transaction
        /// </summary>
        /// <returns>Result of Operation</returns>
        public PcPosTransactionResult SyncInquiriedIdentifiedTransaction()
        {
            try
            {
                // Maps to the library's identified inquiry call. The async form reports through
                // OnInquiriedIdentifiedResult.
                var result = _pcPos.SyncIdentifiedInquiryTransaction();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        /// <summary>
        /// Async Inquiried Identified Transaction
        /// </summary>
        public void AsyncInquiriedIdentifiedTransaction()
        {
            try
            {
                // Results come through OnInquiriedIdentifiedResult.
                _pcPos.AsyncIdentifiedInquiryTransaction();
            }
            catch (Exception ex)
            {

                Utility.LogPcPos(ex);
            }

        }
        /// <summary>
        /// Sync Government Inquiried Identified Transaction
        /// </summary>
        /// <returns>Result of Operation</returns>
        public PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction()
        {
            try
            {
                // Uses whatever sale id and amount were set earlier on _pcPos. The overload below
                // builds them from a string instead.
                var result = _pcPos.SyncGovernmentIdentifiedInquiryTransaction();
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {

                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Async Government Inquiried Identified Transaction
        /// </summary>
        public void AsyncGovernmentInquiriedIdentifiedTransaction()
        {
            try
            {
                // Results come through OnGovernmentInquiriedIdentifiedResult.
                _pcPos.AsyncGovernmentIdentifiedInquiryTransaction();
            }
            catch (Exception ex)
            {

                Utility.LogPcPos(ex);
            }

        }

        public PcPosTransactionResult SyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId, string advertisementData, int appCode)
        {
            try
            {
                // saleIdsInfo is a comma list of colon-separated entries. Empty pieces are
                // dropped, so an empty string gives zero entries and takes the multi-entry branch
                // with an empty list.
                var saleIdsInfoList = saleIdsInfo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var saleId = "";
                var totalAmount = "";
                SaleIdProvider saleIdProvider = null;
                // Single entry: the last two fields are the sale id and the amount. For example,
                // "7:12345:50000" gives saleId "12345" and totalAmount "50000"; the leading field
                // is ignored. An entry with no ':' makes the index -1 and throws. In this branch
                // saleIdProvider stays null.
                if (saleIdsInfoList.Length == 1)
                {
                    var saleIdInfoList = saleIdsInfoList[0].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    saleId = saleIdInfoList[saleIdInfoList.Length - 2];
                    totalAmount = saleIdInfoList[saleIdInfoList.Length - 1];
                }
                else
                {
                    var saleIdDatas = new List<SaleIdData>();
                    decimal totalAmountSum = default(decimal);
                    foreach (var item in saleIdsInfoList)
                    {
                        var saleIdInfoList = item.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        var rowNumber = 0;
                        var preNumeric = string.Empty;
                        var id = string.Empty;
                        decimal amount = default(decimal);
                        // Two fields mean id:amount, with rowNumber 0 and an empty prefix.
                        if (saleIdInfoList.Length == 2)
                        {
                            id = saleIdInfoList[0];
                            // decimal.Parse uses the current culture, so the decimal separator
                            // accepted depends on the host's locale.
                            amount = decimal.Parse(saleIdInfoList[1]);
                        }
                        else if (saleIdInfoList.Length == 3)
                        {
                            // Three fields: a numeric first field becomes rowNumber with an empty
                            // prefix. Otherwise TryParse leaves rowNumber 0 and the text becomes
                            // the prefix. For example, "1:111:1000,AB:222:2500" gives rows
                            // (1,"","111",1000) and (0,"AB","222",2500).
                            preNumeric = int.TryParse(saleIdInfoList[0], out rowNumber) ?
                                                                         string.Empty : saleIdInfoList[0];
                            id = saleIdInfoList[1];
                            amount = decimal.Parse(saleIdInfoList[2]);
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException(string.Format("Sale ID format is not supported on {0}", (object)saleIdInfoList));
                        }

                        saleIdDatas.Add(new SaleIdData(rowNumber, preNumeric, id, amount, RowType.Main));
                        totalAmountSum += amount;
                    }

                    // The summed amounts become the total, for example 1000 + 2500 gives "3500". A
                    // sum of zero or less leaves totalAmount empty. saleId stays empty in this
                    // branch because the ids travel inside the provider.
                    if (totalAmountSum > 0)
                    {
                        totalAmount = totalAmountSum.ToString();
                    }
                    saleIdProvider = new SaleIdProvider(saleIdDatas);
                }
                // Either saleId/totalAmount is filled (single entry) or saleIdProvider is
                // (multiple entries), never both.
                var result = _pcPos.SyncGovernmentIdentifiedInquiryTransaction(totalAmount, saleId, saleIdProvider, orderId, advertisementData, appCode);
                return new PcPosTransactionResult(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }

        /// <summary>
        /// Async Government Inquiried Identified Transaction
        /// </summary>
        public void AsyncGovernmentInquiriedIdentifiedTransaction(string saleIdsInfo, string orderId, string advertisementData, int appCode)
        {

            try
            {
                // Same parsing as the sync overload above. Errors, including format errors, are
                // logged and not rethrown.
                var saleIdsInfoList = saleIdsInfo.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                var saleId = "";
                var totalAmount = "";
                SaleIdProvider saleIdProvider = null;
                if (saleIdsInfoList.Length == 1)
                {
                    var saleIdInfoList = saleIdsInfoList[0].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                    saleId = saleIdInfoList[saleIdInfoList.Length - 2];
                    totalAmount = saleIdInfoList[saleIdInfoList.Length - 1];
                }
                else
                {
                    var saleIdDatas = new List<SaleIdData>();
                    decimal totalAmountSum = default(decimal);
                    foreach (var item in saleIdsInfoList)
                    {
                        var saleIdInfoList = item.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        var rowNumber = 0;
                        var preNumeric = string.Empty;
                        var id = string.Empty;
                        decimal amount = default(decimal);
                        if (saleIdInfoList.Length == 2)
                        {
                            id = saleIdInfoList[0];
                            amount = decimal.Parse(saleIdInfoList[1]);
                        }
                        else if (saleIdInfoList.Length == 3)
                        {
                            preNumeric = int.TryParse(saleIdInfoList[0], out rowNumber) ?
                                                                         string.Empty : saleIdInfoList[0];
                            id = saleIdInfoList[1];
                            amount = decimal.Parse(saleIdInfoList[2]);
                        }
                        else
                        {
                            throw new ArgumentOutOfRangeException(string.Format("Sale ID format is not supported on {0}", (object)saleIdInfoList));
                        }

                        saleIdDatas.Add(new SaleIdData(rowNumber, preNumeric, id, amount, RowType.Main));
                        totalAmountSum += amount;
                    }

                    if (totalAmountSum > 0)
                    {
                        totalAmount = totalAmountSum.ToString();
                    }
                    saleIdProvider = new SaleIdProvider(saleIdDatas);
                }
                // Results come through OnGovernmentInquiriedIdentifiedResult.
                _pcPos.AsyncGovernmentIdentifiedInquiryTransaction(totalAmount, saleId, saleIdProvider, orderId, advertisementData, appCode);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }

        }

        public PcPosReportResult SyncTransactionReport(int count, int type)
        {
            try
            {
                // GetName returns null for an integer that names no ReportTransactionType member.
                // Such values fall back to Last instead of failing.
                var name = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(name))
                {
                    name = ReportTransactionType.Last.ToString();
                }
                // Round-trips the name back to the enum value. SetReportInfo must come before the
                // report call, which reads the count and type it stores.
                ReportTransactionType enumType = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), name, true);
                _pcPos.SetReportInfo(count, enumType);
                var report = _pcPos.SyncTransactionReport();

                return new PcPosReportResult(report);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncTransactionReport(int count, int type)
        {
            try
            {
                var name = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(name))
                {
                    name = ReportTransactionType.Last.ToString();
                }
                ReportTransactionType enumType = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), name, true);
                _pcPos.SetReportInfo(count, enumType);
                // The report arrives through OnReportResult, which still raises an event with an
                // empty report if wrapping fails.
                _pcPos.AsyncTransactionReport();

            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public PcPosReportResult SyncTransactionReportV2(int count, int type)
        {
            try
            {

                // Same type resolution and SetReportInfo order as SyncTransactionReport, but calls
                // the library's V2 report.
                var name = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(name))
                {
                    name = ReportTransactionType.Last.ToString();
                }
                ReportTransactionType enumType = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), name, true);
                _pcPos.SetReportInfo(count, enumType);
                var report = _pcPos.SyncTransactionReportV2();

                return new PcPosReportResult(report);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncTransactionReportV2(int count, int type)
        {
            try
            {
                // Same as AsyncTransactionReport, routed to the V2 report call.
                var name = Enum.GetName(typeof(ReportTransactionType), type);
                if (string.IsNullOrEmpty(name))
                {
                    name = ReportTransactionType.Last.ToString();
                }
                ReportTransactionType enumType = (ReportTransactionType)Enum.Parse(typeof(ReportTransactionType), name, true);
                _pcPos.SetReportInfo(count, enumType);
                _pcPos.AsyncTransactionReportV2();

            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public PcPosReportResult SyncSearch()
        {
            try
            {
                // Search criteria come from an earlier SetSearchParam call. This method only runs
                // and wraps the search.
                var report = _pcPos.SyncSearch();
                return new PcPosReportResult(report);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncSearch()
        {
            try
            {
                // Search results are delivered through the library's report event, so they surface
                // via OnReportResult.
                _pcPos.AsyncSearch();

            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public virtual PcPosDeviceInfo SyncGetPosDeviceInfo()
        {
            try
            {
                // Virtual, like its async counterpart, so a subclass can replace the device info
                // calls.
                var result = _pcPos.SyncGetPosDeviceInfo();
                return new PcPosDeviceInfo(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public virtual void AsyncGetPosDeviceInfo()
        {
            try
            {
                // The device description arrives through OnPosDeviceInfoResult.
                _pcPos.AsyncGetPosDeviceInfo();
            }
            catch (Exception ex)
            {

                Utility.LogPcPos(ex);

            }
        }
        #region Manhame Request
        public PcPosAccountsInfo SyncGetAccounts()
        {
            try
            {
                // Returns the account list wrapped as PcPosAccountsInfo. Errors are logged, then
                // rethrown.
                var result = _pcPos.SyncGetAccounts();
                return new PcPosAccountsInfo(result);
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
                throw;
            }
        }
        public void AsyncGetAccounts()
        {
            try
            {
                // Accounts arrive through OnAccountInfoResult.
                _pcPos.AsyncGetAccounts();
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }
        #endregion

        public void PcPosSearchPos(int port, int timeout)
        {
            try
            {
                // A new discovery object is created and subscribed on every call. Found devices
                // reach the host as JSON through OnPosDiscoveryEvent.
                _pcPosSearch = new PcPosDiscovery();
                _pcPosSearch.OnSearchPcPos += OnPosDiscovery;
                // Zero selects the defaults: port 0 becomes 100 and timeout 0 becomes 1000. The
                // search runs in ActiveX mode, and default(...) is passed for the cancellation
                // source.
                _pcPosSearch.SearchPcPos(port == 0 ? 100 : port,
                                          timeout == 0 ? 1000 : timeout
                                         , PcPosOperationMode.ActiveX, default(Sadad.PcPos.Core.Jobs.JobCancellationTokenSource));
            }
            catch (Exception ex)
            {
                Utility.LogPcPos(ex);
            }
        }

        public void NewPcPos()
        {
            try
            {
                // Resets LogPath to a file name different from the constructor's, then makes sure
                // its folder exists the same way.
                LogPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Sadad\PcPos\Log\PcPosActiveLog.Dat";
                if (!Directory.Exists(LogPath + @"\..\"))
                {
                    Directory.CreateDirectory(LogPath + @"\..\");
                }
                // Each call builds a new business object. Settings made on a previous instance,
                // such as timeouts, port or device type, do not carry over.
                _pcPos = new PcPosBusiness();
                // These eight subscriptions connect library results to the private handlers above.
                // Without them no Async call would ever raise a COM event.
                _pcPos.OnSaleResult += OnSaleResult;
                _pcPos.OnBillPaymentResult += OnBillPaymentResult;
                _pcPos.OnIdentifiedInquirySaleResult += OnInquiriedIdentifiedResult;
                _pcPos.OnGovernmentIdentifiedInquirySaleResult += OnGovernmentInquiriedIdentifiedResult;
                _pcPos.OnCardInfoResult += OnCardInfoResult;
                _pcPos.OnReportResult += OnReportResult;
                _pcPos.OnPosDeviceInfoResult += OnPosDeviceInfoResult;
                _pcPos.OnAccountInfoResult += OnAccountInfoResult;

            }
            catch (Exception ex)
            {
                // Logging is attempted in its own try so a failing logger cannot stop the error
                // dialog below.
                try
                {
                    Utility.LogPcPos(ex);
                }
                catch
                {
                }
                // Shows the message and stack trace in a Windows Forms dialog on the calling
                // thread. The method then returns normally, and _pcPos may still be null.
                System.Windows.Forms.MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
            }
        }
        #endregion

        #region Utility Method
        private void ResetFields()
        {
        }

        public string GetSerialPort()
        {
            // Lists the serial port names known to the system, joined with commas, for example
            // "COM1,COM3". The result is an empty string when there are none.
            return string.Join(",", SerialPort.GetPortNames());
        }


        private static int StringToInt(string input)
        {
            int parsInt;
            // Trims before parsing, so " 3000 " gives 3000. Any unparsable text, for example "3s",
            // gives 0 instead of throwing, which is how bad timeout entries become 0.
            if (!Int32.TryParse(input.Trim(), out parsInt))
            {
                return 0;
            }
            return parsInt;
        }


        private string IntToString(int input)
        {
            // Instance method used as the Converter in the timeout getters. The current culture
            // decides the digit formatting.
            return input.ToString();
        }
        #endregion

    }
}
