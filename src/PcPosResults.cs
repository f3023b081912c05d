/*
 * Defines the result classes that the control returns and passes to hosts, each filled at
 * construction by copying the matching Sadad.PcPos.Core reply object. AutoDual gives every class
 * an interface that both script and early-bound callers can read. PcPosReport reuses the
 * transaction fields for report rows, PcPosReportResult holds those rows as an array, and
 * PcPosAccountsInfo flattens the account map into one string.
 */
using System.Linq;
using System.Runtime.InteropServices;
using Sadad.PcPos.Core;

namespace PcPosActivex
{
    /// <summary>A transaction's result, as the host reads it.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PcPosTransactionResult
    {
        /// <summary>
        /// COM registration can make a class creatable only if it has a public parameterless
        /// constructor, and of these result classes only this one and PcPosReport have one.
        /// </summary>
        public PcPosTransactionResult()
        {
        }

        /// <summary>
        /// Copies all thirteen reply fields one to one; a null result throws NullReferenceException
        /// on the first read.
        /// </summary>
        public PcPosTransactionResult(PosResult result)
        {
            PcPosStatusCode = result.PcPosStatusCode;
            PcPosStatus = result.PcPosStatus;
            ResponseCode = result.ResponseCode;
            Amount = result.Amount;
            OrderId = result.OrderId;
            SaleId = result.SaleId;
            BillId = result.BillId;
            PayId = result.PayId;
            CardNo = result.CardNo;
            TerminalId = result.TerminalId;
            Rrn = result.Rrn;
            TraceNumber = result.TraceNumber;
            TransactionDateTime = result.TransactionDateTime;
        }

        public int PcPosStatusCode { get; set; }
        public string PcPosStatus { get; set; }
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

    /// <summary>One row of a report: a kept transaction.</summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PcPosReport : PcPosTransactionResult
    {
        public PcPosReport()
        {
        }

        /// <summary>
        /// Adds no members, so a row carries exactly the transaction fields, copied by the base
        /// constructor.
        /// </summary>
        public PcPosReport(PosResult result) : base(result)
        {
        }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PcPosReportResult
    {
        public PcPosReportResult(PosReportResult result)
        {
            PcPosStatusCode = result.PcPosStatusCode;
            PcPosStatus = result.PcPosStatus;
            OrderId = result.OrderId;
            // Converts every row now, since ToArray runs the Select at once; an empty list gives
            // an empty array, and a null one makes Select throw ArgumentNullException.
            Reports = result.Reports.Select(r => new PcPosReport(r)).ToArray();
        }

        /// <summary>
        /// When built from rows alone, the status code stays 0 and PcPosStatus and OrderId stay
        /// null.
        /// </summary>
        public PcPosReportResult(PcPosReport[] reports)
        {
            Reports = reports;
        }

        public int PcPosStatusCode { get; set; }
        public string PcPosStatus { get; set; }
        public string OrderId { get; set; }
        /// <summary>
        /// This is a managed array, which COM interop hands to hosts as a SAFEARRAY.
        /// </summary>
        public PcPosReport[] Reports { get; set; }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PcPosCardInfo
    {
        public PcPosCardInfo(PosCardInfoResult result)
        {
            PcPosStatusCode = result.PcPosStatusCode;
            PcPosStatus = result.PcPosStatus;
            CardNo = result.CardNo;
        }

        public int PcPosStatusCode { get; set; }
        public string PcPosStatus { get; set; }
        public string CardNo { get; set; }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PcPosDeviceInfo
    {
        public PcPosDeviceInfo(PosDevice device)
        {
            PcPosStatusCode = device.PcPosStatusCode;
            PcPosStatus = device.PcPosStatus;
            SerialNo = device.SerialNo;
            TerminalId = device.TerminalId;
            MerchantId = device.MerchantId;
            Ip = device.Ip;
            Port = device.Port;
        }

        public int PcPosStatusCode { get; set; }
        public string PcPosStatus { get; set; }
        public string SerialNo { get; set; }
        public string TerminalId { get; set; }
        public string MerchantId { get; set; }
        public string Ip { get; set; }
        public int Port { get; set; }
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PcPosAccountsInfo
    {
        public PcPosAccountsInfo(PosAccount account)
        {
            PcPosStatusCode = account.PcPosStatusCode;
            PcPosStatus = account.PcPosStatus;
            // Each pair becomes key:value and the pairs are joined with commas, so {1: "A", 2:
            // "B"} gives "1:A,2:B" in the map's enumeration order; an empty map gives an empty
            // string.
            Accounts = string.Join(",", account.Accounts.Select(a => a.Key + ":" + a.Value));
        }

        public int PcPosStatusCode { get; set; }
        public string PcPosStatus { get; set; }

        /// <summary>The terminal's accounts as index:IBAN, comma separated.</summary>
        public string Accounts { get; set; }
    }
}
