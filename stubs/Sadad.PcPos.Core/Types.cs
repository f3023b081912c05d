// Replacement for an outside library (Sadad.PcPos.Core) that no registry serves: its types that the control uses.
using System;
using System.Collections.Generic;

namespace Sadad.PcPos.Core
{
    public enum PcPosConnectionType { SerialPort, Network }
    public enum DeviceType { Pos, Magic }
    public enum MultiAccountMode { ByAmount, ByPercent }
    public enum SearchParam { OrderId, Rrn, TraceNumber }
    public enum ReportTransactionType { Last }
    public enum RowType { Main }
    public enum PcPosOperationMode { ActiveX }

    public class MultiAccountPosDivider
    {
        public int Index { get; set; }
        public string Value { get; set; }
    }

    public class MultiAccountPosDividerEx
    {
        public string Iban { get; set; }
        public string Value { get; set; }
    }

    public class MagicData
    {
        public string Amount { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string BillNo { get; set; }
        public string RequestId { get; set; }
    }

    public class SaleIdData
    {
        public SaleIdData(int rowNumber, string preNumeric, string id, decimal amount, RowType rowType)
        {
            RowNumber = rowNumber; PreNumeric = preNumeric; Id = id; Amount = amount; RowType = rowType;
        }
        public int RowNumber { get; }
        public string PreNumeric { get; }
        public string Id { get; }
        public decimal Amount { get; }
        public RowType RowType { get; }
    }

    public class SaleIdProvider
    {
        public SaleIdProvider(List<SaleIdData> saleIds) { SaleIds = saleIds; }
        public List<SaleIdData> SaleIds { get; }
    }

    /// <summary>What every reply holds: 0 when the terminal answered, else why it did not.</summary>
    public class PosReply
    {
        public const int NoConnection = 1, NoReply = 2, Aborted = 3;
        public int PcPosStatusCode { get; set; }
        public string PcPosStatus { get; set; }
    }

    public class PosResult : PosReply
    {
        public string ResponseCode { get; set; }
        public string Amount { get; set; }
        public string OrderId { get; set; }
        public string SaleId { get; set; }
        public string BillId { get; set; }
        public string PayId { get; set; }
        public string CardNo { get; set; }
        public string TerminalId { get; set; }
        public string Rrn { get; set; }
        public string TraceNumber { get; set; }
        public string TransactionDateTime { get; set; }
    }

    public class PosReportResult : PosReply
    {
        public string OrderId { get; set; }
        public List<PosResult> Reports { get; set; } = new List<PosResult>();
    }

    public class PosCardInfoResult : PosReply
    {
        public string CardNo { get; set; }
    }

    public class PosDevice : PosReply
    {
        public string SerialNo { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }

    public class PosAccount : PosReply
    {
        /// <summary>The terminal's accounts: index to IBAN.</summary>
        public Dictionary<int, string> Accounts { get; set; } = new Dictionary<int, string>();
    }

    public class DiscoveryResult : EventArgs
    {
        public List<PosDevice> Devices { get; set; } = new List<PosDevice>();
    }
}

namespace Sadad.PcPos.Core.Jobs
{
    public class JobCancellationTokenSource : System.Threading.CancellationTokenSource { }
}
