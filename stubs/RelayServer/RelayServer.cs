// Stand-in for the service's entrance/exit relay servers and the DNS server named in DNS rules.
// Everything listens on 127.0.0.1 (ports picked by the system) and relays only to 127.0.0.1/8:
//  - UDP entrance port: datagrams framed [length:int32][type:uint32][body]. 100 -> 101 (port check),
//    200 -> 201 (entrance ping), 300 -> 301 (speed test, echoes the pair and counts what it got),
//    500 -> 501 (heartbeat), 400 = an IP packet behind the exit header: a UDP payload is sent to its
//    destination and each answer comes back as type 401 carrying a rebuilt IP/UDP packet.
//  - TCP stream port: a length-framed, RndEncrypt-ed JSON hello names targetip/targetport/xorcode;
//    it answers with a framed reply and then relays the XOR-ed byte stream both ways.
//  - DNS port: answers A queries from the records given to AddDnsRecord, NXDOMAIN otherwise.
// Started in-process by the tests: new RelayServer() ... Dispose().
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.RelayServer
{
    public sealed class RelayServer : IDisposable
    {
        private readonly UdpClient Entrance, Dns;
        private readonly TcpListener Stream;
        private readonly Dictionary<string, byte[]> DnsRecords = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, UdpClient> Upstreams = new Dictionary<string, UdpClient>();
        private readonly Dictionary<string, int> SpeedTestCounts = new Dictionary<string, int>();
        private readonly List<Socket> Sockets = new List<Socket>();
        private volatile bool Closed;

        public readonly List<uint> TypesReceived = new List<uint>();
        public readonly List<JObject> Hellos = new List<JObject>();
        public int DnsQueries;

        public int EntrancePort { get { return ((IPEndPoint)Entrance.Client.LocalEndPoint).Port; } }
        public int DnsPort { get { return ((IPEndPoint)Dns.Client.LocalEndPoint).Port; } }
        public int StreamPort { get { return ((IPEndPoint)Stream.LocalEndpoint).Port; } }

        public readonly string Address;

        public RelayServer(string Address = "127.0.0.1")
        {
            IPAddress Ip = IPAddress.Parse(Address);
            if (!IsLoopback(Ip)) throw new ArgumentException("loopback only");
            this.Address = Address;
            Entrance = new UdpClient(new IPEndPoint(Ip, 0));
            Dns = new UdpClient(new IPEndPoint(Ip, 0));
            Stream = new TcpListener(Ip, 0);
            Stream.Start();
            Run(EntranceLoop);
            Run(DnsLoop);
            Run(StreamLoop);
        }

        public void AddDnsRecord(string Domain, string Ip)
        {
            lock (DnsRecords) DnsRecords[Domain] = IPAddress.Parse(Ip).GetAddressBytes();
        }

        private static void Run(ThreadStart Work)
        {
            new Thread(() => { try { Work(); } catch { } }) { IsBackground = true }.Start();
        }

        private static bool IsLoopback(IPAddress Ip)
        {
            return Ip.GetAddressBytes()[0] == 127;
        }

        private static byte[] Frame(uint Type, byte[] Body)
        {
            byte[] Data = new byte[8 + Body.Length];
            BitConverter.GetBytes(Data.Length).CopyTo(Data, 0);
            BitConverter.GetBytes(Type).CopyTo(Data, 4);
            Body.CopyTo(Data, 8);
            return Data;
        }

        private void EntranceLoop()
        {
            while (!Closed)
            {
                IPEndPoint From = null;
                byte[] Data = Entrance.Receive(ref From);
                if (Data.Length < 8 || BitConverter.ToInt32(Data, 0) != Data.Length) continue;
                uint Type = BitConverter.ToUInt32(Data, 4);
                lock (TypesReceived) TypesReceived.Add(Type);
                try
                {
                    if (Type == 400) RelayIpPacket(Data, From);
                    else if (Type == 100 || Type == 200 || Type == 500) Entrance.Send(Frame(Type + 1, new byte[] { (byte)'{', (byte)'}' }), 10, From);
                    else if (Type == 300) AnswerSpeedTest(Data, From);
                }
                catch { }
            }
        }

        // The exit header has a variable-length ASCII exit address; the IP packet starts at the first 0x4X byte after it.
        private void RelayIpPacket(byte[] Data, IPEndPoint From)
        {
            int Index = 21;
            while (Index < Data.Length && (Data[Index] & 0xF0) != 0x40) Index++;
            if (Data.Length - Index < 28 || Data[Index + 9] != 17) return;
            int HLen = (Data[Index] & 0x0F) * 4;
            byte[] Src = new byte[4], Dst = new byte[4];
            Array.Copy(Data, Index + 12, Src, 0, 4);
            Array.Copy(Data, Index + 16, Dst, 0, 4);
            int SrcPort = (Data[Index + HLen] << 8) + Data[Index + HLen + 1];
            int DstPort = (Data[Index + HLen + 2] << 8) + Data[Index + HLen + 3];
            IPAddress Target = new IPAddress(Dst);
            if (!IsLoopback(Target)) return;
            string Key = new IPAddress(Src) + ":" + SrcPort + ">" + Target + ":" + DstPort;
            UdpClient Upstream;
            lock (Upstreams)
            {
                if (!Upstreams.TryGetValue(Key, out Upstream))
                {
                    Upstream = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
                    Upstreams[Key] = Upstream;
                    UdpClient U = Upstream;
                    Run(() =>
                    {
                        while (!Closed)
                        {
                            IPEndPoint Answerer = null;
                            byte[] Payload = U.Receive(ref Answerer);
                            Entrance.Send(BuildAnswer(Dst, DstPort, Src, SrcPort, Payload), 8 + 28 + Payload.Length, From);
                        }
                    });
                }
            }
            int PayloadOffset = Index + HLen + 8;
            Upstream.Send(Data.Skip(PayloadOffset), Data.Length - PayloadOffset, new IPEndPoint(Target, DstPort));
        }

        private static byte[] BuildAnswer(byte[] Src, int SrcPort, byte[] Dst, int DstPort, byte[] Payload)
        {
            byte[] Ip = new byte[28 + Payload.Length];
            Ip[0] = 0x45; Ip[2] = (byte)(Ip.Length >> 8); Ip[3] = (byte)Ip.Length; Ip[8] = 64; Ip[9] = 17;
            Src.CopyTo(Ip, 12); Dst.CopyTo(Ip, 16);
            Ip[20] = (byte)(SrcPort >> 8); Ip[21] = (byte)SrcPort; Ip[22] = (byte)(DstPort >> 8); Ip[23] = (byte)DstPort;
            Ip[24] = (byte)((8 + Payload.Length) >> 8); Ip[25] = (byte)(8 + Payload.Length);
            Payload.CopyTo(Ip, 28);
            return Frame(401, Ip);
        }

        private void AnswerSpeedTest(byte[] Data, IPEndPoint From)
        {
            JObject Request = JObject.Parse(Encoding.UTF8.GetString(Data, 8, Data.Length - 8));
            string Key = Request["outserverid"] + "/" + Request["outserverip"];
            int Count;
            lock (SpeedTestCounts) { SpeedTestCounts.TryGetValue(Key, out Count); SpeedTestCounts[Key] = ++Count; }
            JObject Answer = new JObject();
            Answer["nodeip"] = Request["nodeip"];
            Answer["outserverid"] = Request["outserverid"];
            Answer["outserverip"] = Request["outserverip"];
            Answer["sent"] = Count;
            Answer["received"] = Count;
            Answer["delayac"] = 0;
            byte[] Reply = Frame(301, Encoding.UTF8.GetBytes(Answer.ToString(Formatting.None)));
            Entrance.Send(Reply, Reply.Length, From);
        }

        private void DnsLoop()
        {
            while (!Closed)
            {
                IPEndPoint From = null;
                byte[] Q = Dns.Receive(ref From);
                if (Q.Length < 17) continue;
                Interlocked.Increment(ref DnsQueries);
                // The name is read label by label from offset 12, with no handling of compression
                // pointers. The question's type and class are skipped unread, so an AAAA or any
                // other question for a known name also gets an A record, where a DNS server
                // following the standard answers only the type asked.
                int Index = 12;
                StringBuilder Name = new StringBuilder();
                while (Index < Q.Length && Q[Index] != 0)
                {
                    Name.Append(Encoding.ASCII.GetString(Q, Index + 1, Q[Index])).Append('.');
                    Index += Q[Index] + 1;
                }
                int QEnd = Index + 5;
                byte[] Ip;
                lock (DnsRecords) DnsRecords.TryGetValue(Name.ToString().TrimEnd('.'), out Ip);
                byte[] R = new byte[QEnd + (Ip == null ? 0 : 16)];
                Array.Copy(Q, R, QEnd);
                // Flags 0x81 0x80 mark a response with recursion desired and available. For an
                // unknown name, 0x83 adds rcode 3 (NXDOMAIN) at once, where a server offering
                // recursion would look the name up elsewhere.
                R[2] = 0x81; R[3] = (byte)(Ip == null ? 0x83 : 0x80);
                R[6] = 0; R[7] = (byte)(Ip == null ? 0 : 1); R[8] = R[9] = R[10] = R[11] = 0;
                if (Ip != null)
                {
                    // The answer points its name at offset 12, the question's name, with type A,
                    // class IN, a fixed 60-second TTL and four data bytes. A standard server sends
                    // the TTL held for the record instead.
                    byte[] Answer = { 0xC0, 0x0C, 0, 1, 0, 1, 0, 0, 0, 60, 0, 4 };
                    Answer.CopyTo(R, QEnd);
                    Ip.CopyTo(R, QEnd + 12);
                }
                Dns.Send(R, R.Length, From);
            }
        }

        private void StreamLoop()
        {
            while (!Closed)
            {
                Socket Client = Stream.AcceptSocket();
                lock (Sockets) Sockets.Add(Client);
                Run(() => Relay(Client));
            }
        }

        private void Relay(Socket Client)
        {
            byte[] Head = ReadExactly(Client, 4);
            if (Head == null) { Client.Close(); return; }
            int Length = BitConverter.ToInt32(Head, 0);
            if (Length < 4 || Length > 65536) { Client.Close(); return; }
            byte[] Body = ReadExactly(Client, Length - 4);
            JObject Hello = Body == null ? null : JObject.Parse(RndDecrypt(Encoding.UTF8.GetString(Body)));
            IPAddress Target;
            if (Hello == null || !IPAddress.TryParse((string)Hello["targetip"], out Target) || !IsLoopback(Target)) { Client.Close(); return; }
            lock (Hellos) Hellos.Add(Hello);
            byte Xor = (byte)(int)Hello["xorcode"];
            Socket Upstream = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            Upstream.Connect(Target, int.Parse((string)Hello["targetport"]));
            lock (Sockets) Sockets.Add(Upstream);
            Client.Send(new byte[] { 6, 0, 0, 0, (byte)'{', (byte)'}' });
            Run(() => Pump(Upstream, Client, Xor));
            Pump(Client, Upstream, Xor);
        }

        private static void Pump(Socket From, Socket To, byte Xor)
        {
            byte[] Buffer = new byte[4096];
            try
            {
                int Count;
                while ((Count = From.Receive(Buffer)) > 0)
                {
                    for (int i = 0; i < Count; i++) Buffer[i] ^= Xor;
                    To.Send(Buffer, Count, SocketFlags.None);
                }
            }
            catch { }
            try { To.Shutdown(SocketShutdown.Both); } catch { }
        }

        private static byte[] ReadExactly(Socket S, int Count)
        {
            byte[] Data = new byte[Count];
            int Got = 0;
            while (Got < Count)
            {
                int N = S.Receive(Data, Got, Count - Got, SocketFlags.None);
                if (N <= 0) return null;
                Got += N;
            }
            return Data;
        }

        // The hello's encoding: code word for k, k filler characters, code word for the '=' padding,
        // then base64 of the bit-inverted UTF-8 text.
        private static readonly string[] Lengths = { "zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine", "ten" };

        public static string RndDecrypt(string Text)
        {
            int K = Array.FindIndex(Lengths, x => Text.StartsWith(x));
            Text = Text.Substring(Lengths[K].Length + K);
            int Pad = Array.FindIndex(Lengths, 0, 3, x => Text.StartsWith(x));
            Text = Text.Substring(Lengths[Pad].Length) + new string('=', Pad);
            byte[] Raw = Convert.FromBase64String(Text);
            for (int i = 0; i < Raw.Length; i++) Raw[i] = (byte)~Raw[i];
            return Encoding.UTF8.GetString(Raw);
        }

        public void Dispose()
        {
            Closed = true;
            Entrance.Close();
            Dns.Close();
            Stream.Stop();
            lock (Upstreams) foreach (UdpClient U in Upstreams.Values) U.Close();
            lock (Sockets) foreach (Socket S in Sockets) { try { S.Close(); } catch { } }
        }
    }

    internal static class ArrayExtensions
    {
        public static byte[] Skip(this byte[] Data, int Offset)
        {
            byte[] Rest = new byte[Data.Length - Offset];
            Array.Copy(Data, Offset, Rest, 0, Rest.Length);
            return Rest;
        }
    }
}
