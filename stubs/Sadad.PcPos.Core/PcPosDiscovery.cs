// Replacement for an outside library (Sadad.PcPos.Core) that no registry serves: finds terminals by a UDP probe.
// Every stand-in terminal runs on this machine, so the probe goes to the loopback broadcast address 127.255.255.255,
// which reaches each terminal that listens on the discovery port.
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Sadad.PcPos.Core.Common;
using Sadad.PcPos.Core.Jobs;

namespace Sadad.PcPos.Core
{
    public class PcPosDiscovery
    {
        public const string Probe = "PcPosDiscovery";

        public event EventHandler<DiscoveryResult> OnSearchPcPos;

        /// <summary>Sends the probe, gathers the answers for timeout ms, then raises OnSearchPcPos once.</summary>
        public void SearchPcPos(int port, int timeout, PcPosOperationMode mode, JobCancellationTokenSource token)
        {
            new Thread(() =>
            {
                var result = new DiscoveryResult();
                try
                {
                    using (var udp = new UdpClient { EnableBroadcast = true })
                    {
                        var probe = Encoding.UTF8.GetBytes(Probe);
                        udp.Send(probe, probe.Length, new IPEndPoint(IPAddress.Parse("127.255.255.255"), port));
                        var end = DateTime.Now.AddMilliseconds(timeout);
                        for (var left = timeout; left > 0 && token?.IsCancellationRequested != true; left = (int)(end - DateTime.Now).TotalMilliseconds)
                        {
                            var answer = udp.ReceiveAsync();
                            if (!answer.Wait(left))
                                break;
                            result.Devices.Add(JsonConvert.DeserializeObject<PosDevice>(Encoding.UTF8.GetString(answer.Result.Buffer)));
                        }
                    }
                }
                catch (Exception ex)
                {
                    Utility.LogPcPos(ex);
                }
                OnSearchPcPos?.Invoke(this, result);
            }) { IsBackground = true }.Start();
        }
    }
}
