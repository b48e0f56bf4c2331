// Stands in for the Zeroconf package, which the package registry here does not serve. It holds only
// what MainWindow calls: a browse by multicast DNS for one service on one network adapter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;

namespace Zeroconf
{
    /// <summary>
    /// This stub's host has only a display name and a single address as text, while the library's
    /// host also has an id, a list of addresses and the services it offers.
    /// </summary>
    public interface IZeroconfHost
    {
        string DisplayName { get; }

        string IPAddress { get; }
    }


    public static class ZeroconfResolver
    {
        private static readonly IPAddress MulticastGroup = IPAddress.Parse("224.0.0.251");
        private const int MulticastPort = 5353;
        private static readonly TimeSpan ScanTime = TimeSpan.FromSeconds(2);

        public static async Task<IReadOnlyList<IZeroconfHost>> ResolveAsync(string protocol, int networkInterfaceId)
        {
            Domain service = new Domain(protocol.TrimEnd('.'));
            string suffix = "." + service.ToString();
            List<IZeroconfHost> hosts = new List<IZeroconfHost>();

            using (UdpClient client = new UdpClient(AddressFamily.InterNetwork))
            {
                // Other mDNS programs on this machine may hold port 5353 as well.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, MulticastPort));
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(MulticastGroup, networkInterfaceId));
                client.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.HostToNetworkOrder(networkInterfaceId));

                Request query = new Request();
                query.Questions.Add(new Question(service, RecordType.PTR));
                byte[] message = query.ToArray();
                await client.SendAsync(message, message.Length, new IPEndPoint(MulticastGroup, MulticastPort));

                // Every answer that arrives within the scan time counts; the last pending receive is
                // left behind when the client is closed.
                Task deadline = Task.Delay(ScanTime);
                while (true)
                {
                    Task<UdpReceiveResult> receive = client.ReceiveAsync();
                    if (await Task.WhenAny(receive, deadline) == deadline)
                    {
                        break;
                    }

                    UdpReceiveResult datagram = await receive;
                    Response response;
                    try
                    {
                        response = Response.FromArray(datagram.Buffer);
                    }
                    catch (Exception)
                    {
                        continue;
                    }

                    List<IResourceRecord> records = response.AnswerRecords.Concat(response.AdditionalRecords).ToList();
                    IPAddressResourceRecord address = records.OfType<IPAddressResourceRecord>().FirstOrDefault(r => r.Type == RecordType.A);
                    foreach (PointerResourceRecord pointer in records.OfType<PointerResourceRecord>().Where(r => r.Name.Equals(service)))
                    {
                        string name = pointer.PointerDomainName.ToString(Encoding.UTF8);
                        if (name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                        {
                            name = name.Substring(0, name.Length - suffix.Length);
                        }
                        if (!hosts.Any(h => h.DisplayName == name))
                        {
                            hosts.Add(new ZeroconfHost(name, (address != null ? address.IPAddress : datagram.RemoteEndPoint.Address).ToString()));
                        }
                    }
                }
            }
            return hosts;
        }


        private class ZeroconfHost : IZeroconfHost
        {
            public string DisplayName { get; }

            public string IPAddress { get; }

            public ZeroconfHost(string displayName, string ipAddress)
            {
                this.DisplayName = displayName;
                this.IPAddress = ipAddress;
            }
        }
    }
}
