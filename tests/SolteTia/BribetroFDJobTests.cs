/*
 * Drives the BribetroFD engine end to end through the single shared Engine.Fd instance. Each relay
 * test sets the static ports to a RelayServer, calls Load, builds one flow group with Group and
 * calls Start with DnsRules and a blacklist. It then sends traffic, checks that the traffic
 * reaches a loopback target and that the answer comes back, calls Stop, and always calls Unload so
 * the next test can Load again. In IP mode, packets go in and out as records through FakeDriver.
 * In Lsp mode, PipeAsk asks the engine over the named pipe, and real sockets connect to the
 * endpoint it returns. The last two tests check that Load must come before Start and that a second
 * instance cannot be built.
 */
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SolteTia;
using Stubs.RelayServer;
using Xunit;

namespace Tests.SolteTia
{
    /// <summary>
    /// Joins the collection with parallel runs disabled, because every test loads and unloads the
    /// same process-wide instance.
    /// </summary>
    [Collection("BribetroFD")]
    public class BribetroFDJobTests
    {
        /// <summary>
        /// Builds a group whose FlowId is 7000 plus the id, with one entrance per tuple, each on a
        /// single port, and one exit. The Lsp test later expects that exit's Addr 3-2 as
        /// outserverid in the relay hello.
        /// </summary>
        private static BribetroFD.FlowGroupRulesItem Group(uint Id, params Tuple<string, int>[] Entrances)
        {
            BribetroFD.FlowGroupRulesItem G = new BribetroFD.FlowGroupRulesItem() { FlowId = 7000 + Id, FlowGroupId = Id, FlowGroupLevel = 1 };
            foreach (Tuple<string, int> E in Entrances)
            {
                G.EntranceServerList.Add(new BribetroFD.EntranceServer() { ServerIp = E.Item1, PortList = new List<int> { E.Item2 } });
            }
            G.ExitServerList.Add(new BribetroFD.ExitServer() { Addr = "3-2", NatIp = "127.0.0.1" });
            return G;
        }

        private static List<BribetroFD.DnsRulesItem> DnsRules()
        {
            // Routes any name under .test to 127.0.0.1. Each test sets DnsServerPort to the
            // relay's DNS port, where game.test is recorded.
            return new List<BribetroFD.DnsRulesItem> { new BribetroFD.DnsRulesItem() { DnsServerIp = "127.0.0.1", DomainList = new List<string> { "*.test" } } };
        }

        private static string LastIp(byte[] Packet)
        {
            // Reads the last four bytes as a dotted IPv4 address, relying on the A record's data
            // being last. For example, bytes 127,0,0,9 give 127.0.0.9.
            return string.Join(".", Packet.Skip(Packet.Length - 4));
        }

        [Fact]
        public void DriverModeRelaysUdpThroughTheBestEntranceAndAnswersRuledDns()
        {
            BribetroFD Fd = Engine.Fd;
            RelayServer Dead = new RelayServer("127.0.0.2");
            int DeadPort = Dead.EntrancePort;
            Dead.Dispose();
            using (RelayServer Relay = new RelayServer())
            using (UdpClient Target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int TargetPort = ((IPEndPoint)Target.Client.LocalEndPoint).Port;
                Relay.AddDnsRecord("game.test", "127.0.0.9");
                // These settings are static and stay set across tests, so each test sets its own
                // before Load.
                BribetroFD.DnsServerPort = Relay.DnsPort;
                BribetroFD.TcpStreamPortList = new[] { Relay.StreamPort };

                Fd.Load(BribetroFD.FDMode.IP);
                try
                {
                    // The dead entrance is listed first and the live relay second, so the later
                    // entrance check shows the choice does not follow list order.
                    BribetroFD.FlowGroupRulesItem G = Group(11, Tuple.Create("127.0.0.2", DeadPort), Tuple.Create("127.0.0.1", Relay.EntrancePort));
                    G.RulesList.Add(new BribetroFD.RulesItem() { Host = "127.0.0.1", Port = TargetPort.ToString(), Protocol = "UDP" });
                    List<BribetroFD.RulesItem> Black = new List<BribetroFD.RulesItem> { new BribetroFD.RulesItem() { Host = "127.0.0.5-127.0.0.6", Protocol = "TCP/UDP" } };
                    Fd.Start(DnsRules(), Black, new List<BribetroFD.FlowGroupRulesItem> { G }, 2, false);
                    // Value 2 is the rule count given to the driver, and three are expected for
                    // this rule and blacklist.
                    Assert.Equal(3, FakeDriver.FakeDriver_GetValue(2));
                    // Values 0 and 1 are the DNS and TCP forwarder ports the engine gives the
                    // driver. They are polled because they may arrive after Start returns.
                    Engine.WaitFor(() => FakeDriver.FakeDriver_GetValue(0) != 0 && FakeDriver.FakeDriver_GetValue(1) != 0, 5000, "driver told the DNS and TCP forwarder ports");

                    // A DNS query for a ruled domain goes to the rule's server; the answer is injected back.
                    byte[] Answer = null;
                    // The query is resent up to five times, and each try waits two seconds for an
                    // injected reply from port 53.
                    for (int i = 0; i < 5 && Answer == null; i++)
                    {
                        FakeDriver.Queue(10, 0, Engine.UdpPacket("127.0.0.1", 40001, "127.0.0.1", 53, Engine.DnsQuery(0x1234, "game.test")));
                        Answer = FakeDriver.TakeUdpFrom(53, 2000);
                    }
                    Assert.NotNull(Answer);
                    // A taken record has an 8-byte prefix before the IP packet. So byte 17 is the
                    // protocol, bytes 28 and 29 the UDP source port, bytes 30 and 31 the
                    // destination port (big-endian), and byte 36 the payload start.
                    Assert.Equal(40001, (Answer[30] << 8) + Answer[31]);
                    Assert.Equal("127.0.0.9", LastIp(Answer));

                    // The connection notice creates the traffic entry; the packet picks an entrance and is relayed.
                    byte[] Notice = new byte[15 + 16];
                    // Layout as built: bytes 0 to 3 are the source address, stored as 1,0,0,127,
                    // the byte-reversed form of 127.0.0.1. Bytes 4 and 5 are the little-endian
                    // source port, 6 to 9 the destination address, 10 and 11 the destination port,
                    // and 12 the protocol 17. Byte 14 is set to 10, and the UTF-16 process name
                    // starts at byte 15, which gives 15+16 bytes.
                    new byte[] { 1, 0, 0, 127 }.CopyTo(Notice, 0);
                    BitConverter.GetBytes((ushort)40002).CopyTo(Notice, 4);
                    new byte[] { 1, 0, 0, 127 }.CopyTo(Notice, 6);
                    BitConverter.GetBytes((ushort)TargetPort).CopyTo(Notice, 10);
                    Notice[12] = 17;
                    Notice[14] = 10;
                    Encoding.Unicode.GetBytes("game.exe").CopyTo(Notice, 15);
                    // A kind 0x14 notice for group 11 is expected to create the traffic entry that
                    // GetTrafficInfo later lists as game.exe.
                    FakeDriver.Queue(0x14, 11, Notice);
                    // The relay socket may still be rebuilding after an earlier Unload, so the packet is repeated until it arrives.
                    Target.Client.ReceiveTimeout = 2000;
                    IPEndPoint From = null;
                    byte[] Got = null;
                    for (int i = 0; i < 10 && Got == null; i++)
                    {
                        // Kind 0 records carry client packets of group 11, here from port 40002 to
                        // the target.
                        FakeDriver.Queue(0, 11, Engine.UdpPacket("127.0.0.1", 40002, "127.0.0.1", TargetPort, Encoding.ASCII.GetBytes("hello")));
                        try { Got = Target.Receive(ref From); } catch (SocketException) { }
                    }
                    Assert.Equal("hello", Encoding.ASCII.GetString(Got));
                    // Answers the endpoint the datagram came from. The engine must inject it back
                    // as a packet from TargetPort to port 40002.
                    Target.Send(Encoding.ASCII.GetBytes("world"), 5, From);
                    byte[] Back = FakeDriver.TakeUdpFrom(TargetPort, 10000);
                    Assert.NotNull(Back);
                    Assert.Equal(40002, (Back[30] << 8) + Back[31]);
                    // The payload starts at byte 36, after the 8-byte prefix, the 20-byte IP
                    // header and the 8-byte UDP header.
                    Assert.Equal("world", Encoding.ASCII.GetString(Back, 36, 5));

                    // The dead entrance loses the speed test.
                    Assert.Equal("127.0.0.1", Fd.GetEntranceIp(11));
                    Assert.Equal("127.0.0.1", Fd.GetExitIp(11));
                    // A packet with 5 payload bytes is 28+5=33 bytes. The sent total is at least
                    // 33 because hello may have gone out several times, while the received total
                    // is exactly one 33-byte reply.
                    Assert.True(Fd.TrafficAmountSend >= 33);
                    Engine.WaitFor(() => Fd.TrafficAmountReceive == 33, 2000, "the answer counted as received");
                    BribetroFD.TrafficInfo Info = Fd.GetTrafficInfo(10).Single();
                    Assert.Equal("game.exe", Info.ProcessName);
                    // The entry's total is everything sent plus the 33 bytes received.
                    Assert.Equal(Fd.TrafficAmountSend + 33, Info.TotalTrafficAmount);
                    Assert.Contains(Fd.GetLog(), x => x.Code == 11 && x.Content.Contains("127.0.0.2"));

                    // Stop is expected to clear the counters, the driver rules and the traffic
                    // entries, and to forget group 11, so GetEntranceIp throws.
                    Fd.Stop();
                    Assert.Equal(0, Fd.TrafficAmountSend);
                    Assert.Equal(0, FakeDriver.FakeDriver_GetValue(2));
                    Assert.Empty(Fd.GetTrafficInfo(10));
                    Assert.Throws<Exception>(() => Fd.GetEntranceIp(11));
                }
                finally
                {
                    // Runs even on failure, so the shared instance can be loaded again by the next
                    // test.
                    Fd.Unload();
                }
            }
        }

        /// <summary>Plays the layered provider: asks the engine over the pipe where to send a connection.</summary>
        internal static IPEndPoint PipeAsk(byte Protocol, int Port, string Process)
        {
            using (NamedPipeClientStream Pipe = new NamedPipeClientStream(".", Engine.PipeName, PipeDirection.InOut))
            {
                Pipe.Connect(5000);
                byte[] B = new byte[500];
                B[0] = 10;
                new byte[] { 127, 0, 0, 1 }.CopyTo(B, 16);
                B[20] = (byte)(Port >> 8);
                B[21] = (byte)Port;
                B[22] = Protocol;
                byte[] Name = Encoding.Unicode.GetBytes(Process);
                BitConverter.GetBytes(Name.Length).CopyTo(B, 27);
                Name.CopyTo(B, 31);
                Pipe.Write(B, 0, B.Length);
                // Reads until 500 bytes arrive. If the stream ends earlier, null is returned,
                // which the last checks expect for a connection that is not redirected.
                int Got = 0, N;
                while (Got < 500 && (N = Pipe.Read(B, Got, 500 - Got)) > 0) Got += N;
                if (Got < 500) return null;
                // A redirect reply has 11 in byte 0 and 1 in byte 1, and bytes 16 to 21 give the
                // address and big-endian port to connect to.
                Assert.Equal(11, B[0]);
                Assert.Equal(1, B[1]);
                return new IPEndPoint(new IPAddress(B.Skip(16).Take(4).ToArray()), (B[20] << 8) + B[21]);
            }
        }

        [Fact]
        public void LspModeRelaysTcpAndUdpThroughTheEntranceAndAnswersRuledDns()
        {
            BribetroFD Fd = Engine.Fd;
            using (RelayServer Relay = new RelayServer())
            using (UdpClient UdpTarget = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                TcpListener TcpTarget = new TcpListener(IPAddress.Loopback, 0);
                TcpTarget.Start();
                int TcpPort = ((IPEndPoint)TcpTarget.LocalEndpoint).Port;
                int UdpPort = ((IPEndPoint)UdpTarget.Client.LocalEndPoint).Port;
                Relay.AddDnsRecord("game.test", "127.0.0.9");
                BribetroFD.DnsServerPort = Relay.DnsPort;
                // A free UDP port where the engine is expected to answer DNS in this mode. The DNS
                // check sends queries straight to it.
                BribetroFD.LocalDnsPort = Engine.FreeUdpPort();
                BribetroFD.TcpStreamPortList = new[] { Relay.StreamPort };

                Fd.Load(BribetroFD.FDMode.Lsp);
                try
                {
                    BribetroFD.FlowGroupRulesItem G = Group(21, Tuple.Create("127.0.0.1", Relay.EntrancePort));
                    G.RulesList.Add(new BribetroFD.RulesItem() { Host = "127.0.0.0/8", Port = TcpPort + "-" + TcpPort, Protocol = "TCP", ProcessName = "game.exe" });
                    G.RulesList.Add(new BribetroFD.RulesItem() { Host = "127.0.0.1", Port = UdpPort.ToString(), Protocol = "UDP" });
                    List<BribetroFD.RulesItem> Black = new List<BribetroFD.RulesItem> { new BribetroFD.RulesItem() { Host = "127.0.0.1", Port = TcpPort.ToString(), ProcessName = "other.exe" } };
                    Fd.Start(DnsRules(), Black, new List<BribetroFD.FlowGroupRulesItem> { G }, 2, false);

                    // TCP: the provider is pointed at a local listener, which relays through the entrance.
                    IPEndPoint Listener = PipeAsk(6, TcpPort, "Game.exe");
                    // The request above named Game.exe and still got an endpoint, so the process
                    // name is expected to match the rule's game.exe regardless of case.
                    using (TcpClient Client = new TcpClient())
                    {
                        Client.Connect(Listener);
                        Client.GetStream().Write(Encoding.ASCII.GetBytes("ping"), 0, 4);
                        TcpTarget.Server.ReceiveTimeout = 20000;
                        // The target accepts the connection opened through the relay, and ping and
                        // pong must cross it unchanged in both directions.
                        using (Socket Server = TcpTarget.AcceptSocket())
                        {
                            byte[] B = new byte[4];
                            Server.ReceiveTimeout = 10000;
                            Assert.Equal(4, Server.Receive(B));
                            Assert.Equal("ping", Encoding.ASCII.GetString(B));
                            Server.Send(Encoding.ASCII.GetBytes("pong"));
                            Client.ReceiveTimeout = 10000;
                            Assert.Equal(4, Client.GetStream().Read(B, 0, 4));
                            Assert.Equal("pong", Encoding.ASCII.GetString(B));
                        }
                    }
                    // The relay must have recorded exactly one hello, carrying the target port and
                    // the exit's Addr from Group.
                    Assert.Equal(TcpPort.ToString(), (string)Relay.Hellos.Single()["targetport"]);
                    Assert.Equal("3-2", (string)Relay.Hellos.Single()["outserverid"]);

                    // UDP: the datagram leaves as a packet to the entrance and reaches the target.
                    IPEndPoint UdpListener = PipeAsk(17, UdpPort, "game.exe");
                    using (UdpClient Client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    {
                        UdpTarget.Client.ReceiveTimeout = 2000;
                        IPEndPoint From = null;
                        byte[] Got = null;
                        // Resent up to ten times with a two-second wait each, as in the IP mode
                        // test.
                        for (int i = 0; i < 10 && Got == null; i++)
                        {
                            Client.Send(Encoding.ASCII.GetBytes("dgram"), 5, UdpListener);
                            try { Got = UdpTarget.Receive(ref From); } catch (SocketException) { }
                        }
                        Assert.Equal("dgram", Encoding.ASCII.GetString(Got));
                    }

                    // DNS: a ruled domain is resolved by the rule's server.
                    using (UdpClient Resolver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
                    {
                        Resolver.Client.ReceiveTimeout = 1000;
                        byte[] Answer = null;
                        for (int i = 0; i < 10 && Answer == null; i++)
                        {
                            // 27 is the query length: a 12-byte header, 11 bytes for the labels
                            // game and test plus the terminator, and 4 bytes of type and class.
                            Resolver.Send(Engine.DnsQuery(0x4321, "game.test"), 27, new IPEndPoint(IPAddress.Loopback, BribetroFD.LocalDnsPort));
                            IPEndPoint From = null;
                            try { Answer = Resolver.Receive(ref From); } catch (SocketException) { }
                        }
                        Assert.NotNull(Answer);
                        Assert.Equal("127.0.0.9", LastIp(Answer));
                    }

                    // other.exe is blacklisted on this port, and TcpPort+1 lies outside the rule's
                    // range, so neither request may be redirected.
                    Assert.Null(PipeAsk(6, TcpPort, "other.exe"));
                    Assert.Null(PipeAsk(6, TcpPort + 1, "game.exe"));
                    // At least the 4 ping bytes plus one 33-byte UDP packet: 28 header bytes and
                    // the 5 dgram bytes.
                    Assert.True(Fd.TrafficAmountSend >= 4 + 33);
                    Assert.Contains(Fd.GetTrafficInfo(10), x => x.ProcessName == "game.exe" && x.Protocol == 6 && x.Domain == "");
                    Fd.Stop();
                    Assert.Empty(Fd.GetTrafficInfo(10));
                }
                finally
                {
                    Fd.Unload();
                    TcpTarget.Stop();
                }
            }
        }

        [Fact]
        public void StartNeedsLoadAndLoadAndStartRefuseRepeats()
        {
            BribetroFD Fd = Engine.Fd;
            // Start before any Load must throw, even with null lists.
            Assert.Contains("模块未加载", Assert.Throws<Exception>(() => Fd.Start(null, null, null, 1, false)).Message);
            BribetroFD.LocalDnsPort = Engine.FreeUdpPort();
            Fd.Load(BribetroFD.FDMode.Lst);
            try
            {
                // A second Load must fail with a message starting 100:, even in another mode.
                Assert.StartsWith("100:", Assert.Throws<Exception>(() => Fd.Load(BribetroFD.FDMode.Lsp)).Message);
                Fd.Start(null, null, null, 2, false);
                // Once Start has succeeded with null lists, a repeated Start must fail with a
                // message starting 210:.
                Assert.StartsWith("210:", Assert.Throws<Exception>(() => Fd.Start(null, null, null, 2, false)).Message);
            }
            finally
            {
                Fd.Unload();
            }
        }

        [Fact]
        public void ASecondInstanceInTheProcessThrows()
        {
            // Reading Engine.Fd first makes sure the shared instance exists, so the constructor
            // below builds a second one and must throw.
            Assert.NotNull(Engine.Fd);
            Assert.Throws<Exception>(() => new BribetroFD());
        }
    }
}
