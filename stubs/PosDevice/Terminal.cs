// Stand-in for a card payment terminal, a device that can't be had here. It plays one terminal on this machine's
// loopback address: it reads one JSON request a line, prints it, and answers from its command line and from the
// transactions that it keeps in memory. It moves no money and talks to no bank.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sadad.PcPos.Core;

namespace PosTerminal
{
    public class Terminal
    {
        public const string Approved = "00", Declined = "13", NotFound = "25";
        readonly TcpListener _listener;
        readonly List<PosResult> _kept = new List<PosResult>();
        readonly Dictionary<int, string> _accounts = new Dictionary<int, string>();
        readonly PosDevice _identity;
        readonly string _cardNo;
        readonly int _delay;
        UdpClient _discovery;
        int _trace;

        /// <param name="args">port serialNo terminalId merchantId cardNo accounts(IBAN,IBAN...) [delayMs] [discoveryPort]</param>
        public Terminal(params string[] args)
        {
            _listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _identity = new PosDevice { SerialNo = args[1], TerminalId = args[2], MerchantId = args[3], Ip = IPAddress.Loopback.ToString(), Port = Port };
            _cardNo = args[4].Substring(0, 6) + new string('*', args[4].Length - 10) + args[4].Substring(args[4].Length - 4);
            foreach (var iban in args[5].Split(','))
                _accounts[_accounts.Count + 1] = iban;
            _delay = args.Length > 6 ? int.Parse(args[6]) : 0;
            if (args.Length > 7)
                AnswerDiscovery(int.Parse(args[7]));
            Run(() => { while (true) Serve(_listener.AcceptTcpClient()); });
        }

        public int Port { get; }

        public void Stop()
        {
            _listener.Stop();
            _discovery?.Close();
        }

        static void Run(Action loop) => new Thread(() => { try { loop(); } catch (Exception) { /* stopped */ } }) { IsBackground = true }.Start();

        void Serve(TcpClient client) => Run(() =>
        {
            using (client)
            {
                var stream = client.GetStream();
                var line = new StreamReader(stream, Encoding.UTF8).ReadLine();
                Console.WriteLine(line);
                Thread.Sleep(_delay);
                var reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Answer(JObject.Parse(line))) + "\n");
                stream.Write(reply, 0, reply.Length);
            }
        });

        object Answer(JObject request)
        {
            lock (_kept)
            {
                switch ((string)request["Type"])
                {
                    case "CardInfo":
                        return new PosCardInfoResult { CardNo = _cardNo };
                    case "DeviceInfo":
                        return _identity;
                    case "Accounts":
                        return new PosAccount { Accounts = _accounts };
                    case "Report":
                    case "ReportV2":
                        return Report(request, Enumerable.Reverse(_kept).Take((int?)request["ReportCount"] ?? _kept.Count));
                    case "Search":
                        var search = ((JObject)request["SearchParams"])?.Properties() ?? Enumerable.Empty<JProperty>();
                        return Report(request, _kept.Where(t => search.All(p => (string)JObject.FromObject(t)[p.Name] == (string)p.Value)));
                    case "MagicInquiry":
                        return _kept.Find(t => t.Rrn == (string)request["Rrn"]) ?? new PosResult { ResponseCode = NotFound };
                    default:
                        return Transaction(request.ToObject<PosResult>());
                }
            }
        }

        static PosReportResult Report(JObject request, IEnumerable<PosResult> rows) =>
            new PosReportResult { OrderId = (string)request["OrderId"], Reports = rows.ToList() };

        /// <summary>Approves a positive whole amount, declines any other; numbers, stamps and keeps the transaction.</summary>
        PosResult Transaction(PosResult transaction)
        {
            var whole = long.TryParse(transaction.Amount, NumberStyles.None, CultureInfo.InvariantCulture, out var amount);
            transaction.ResponseCode = whole && amount > 0 ? Approved : Declined;
            transaction.TraceNumber = (++_trace).ToString("D6");
            transaction.Rrn = Port.ToString("D5") + _trace.ToString("D7");
            transaction.TransactionDateTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            transaction.CardNo = _cardNo;
            transaction.TerminalId = _identity.TerminalId;
            _kept.Add(transaction);
            return transaction;
        }

        /// <summary>Answers the discovery probe with this terminal's identity; terminals on one machine share the port.</summary>
        void AnswerDiscovery(int port)
        {
            _discovery = new UdpClient { ExclusiveAddressUse = false };
            _discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _discovery.Client.Bind(new IPEndPoint(IPAddress.Any, port));
            var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_identity));
            Run(() =>
            {
                while (true)
                {
                    var from = new IPEndPoint(IPAddress.Any, 0);
                    if (Encoding.UTF8.GetString(_discovery.Receive(ref from)) == PcPosDiscovery.Probe)
                        _discovery.Send(answer, answer.Length, from);
                }
            });
        }

        static void Main(string[] args)
        {
            if (args.Length < 6)
            {
                Console.Error.WriteLine("usage: PosDevice.exe port serialNo terminalId merchantId cardNo accounts(IBAN,IBAN...) [delayMs] [discoveryPort]");
                Environment.Exit(2);
            }
            var terminal = new Terminal(args);
            Console.WriteLine("Terminal " + args[1] + " listening on " + IPAddress.Loopback + ":" + terminal.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
