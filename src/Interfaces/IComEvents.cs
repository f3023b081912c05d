/*
 * Declares the dispatch-only interface through which a COM host receives the control's nine
 * events. A late-bound sink is invoked by DispId, so these numbers, not the method names, decide
 * which handler runs, and changing one breaks hosts built against it.
 */
using System.Runtime.InteropServices;

namespace PcPosActivex.Interfaces
{
    /// <summary>The control's events as a host receives them: one method per public event, same name and parameters.</summary>
    [Guid("1EAF00E6-4BC9-44E9-B002-B1A9F0698531")]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [ComVisible(true)]
    public interface IComEvents
    {
        /// <summary>
        /// Only this event passes a plain string; each of the others passes one result object.
        /// </summary>
        [DispId(1)] void OnPosDiscoveryEvent(string serialize);
        [DispId(2)] void OnSaleResultEvent(PcPosTransactionResult pResult);
        [DispId(3)] void OnBillPaymentResultEvent(PcPosTransactionResult pResult);
        [DispId(4)] void OnInquiriedIdentifiedResultEvent(PcPosTransactionResult pResult);
        [DispId(5)] void OnGovernmentInquiriedIdentifiedResultEvent(PcPosTransactionResult pResult);
        [DispId(6)] void OnCardInfoResultEvent(PcPosCardInfo pCardInfo);
        [DispId(7)] void OnReportResultEvent(PcPosReportResult pReports);
        [DispId(8)] void OnPosDeviceInfoResultEvent(PcPosDeviceInfo pDeviceInfo);
        [DispId(9)] void OnAccountInfoResultEvent(PcPosAccountsInfo pAccountsInfo);
    }
}
