using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using SolteTia;
using Xunit;

namespace Tests.SolteTia
{
    /// <summary>
    /// A process holds one BribetroFD (a second construction throws), so every test shares it and runs
    /// in this collection. LanveRix.API.Speedup keeps its own instance; when that type is present, its
    /// instance is the one used.
    /// </summary>
    [CollectionDefinition("BribetroFD", DisableParallelization = true)]
    public class BribetroFDCollection
    {
    }

    internal static class Engine
    {
        public static readonly string PipeName = "BribetroLSP_test_" + Guid.NewGuid().ToString("N");
        private static readonly Lazy<BribetroFD> Shared = new Lazy<BribetroFD>(Create);

        public static BribetroFD Fd { get { return Shared.Value; } }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string File, int Mode);

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlsym(IntPtr Handle, string Name);

        public static IntPtr DriverLibrary;

        public static T DriverFunction<T>(string Name)
        {
            Assert.NotNull(Fd);
            return Marshal.GetDelegateForFunctionPointer<T>(dlsym(DriverLibrary, Name));
        }

        private static BribetroFD Create()
        {
            // Loads the driver stand-in by its full path, so SolteTia.dll.config's dllmap (by soname) and the
            // FakeDriver imports below find this copy even when the test assemblies are shadow-copied.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                DriverLibrary = dlopen(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(new Uri(typeof(Engine).Assembly.CodeBase).LocalPath), "libBribetroFakeDriver.so"), 0x102);
            }
            // Nothing in a test run touches route, netsh or the HKLM registry, and no fixed host is reached.
            BribetroFD.ChangeSystemSettings = false;
            BribetroFD.ProbeIp = "127.0.0.1";
            BribetroFD.BroadcastIp = "127.0.0.1";
            BribetroFD.BindProbeIp = "127.0.0.1";
            BribetroFD.ProbePort = FreeUdpPort();
            BribetroFD.LspPipeName = PipeName;
            Type Speedup = Type.GetType("LanveRix.API.Speedup, LanveRix");
            FieldInfo Field = Speedup == null ? null : Speedup.GetField("fd", BindingFlags.NonPublic | BindingFlags.Static);
            return Field != null ? (BribetroFD)Field.GetValue(null) : new BribetroFD();
        }

        public static int FreeUdpPort()
        {
            using (UdpClient U = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                return ((IPEndPoint)U.Client.LocalEndPoint).Port;
            }
        }

        public static object Call(string Name, params object[] Args)
        {
            MethodInfo M = typeof(BribetroFD).GetMethod(Name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
            return M.Invoke(M.IsStatic ? null : Fd, Args);
        }

        /// <summary>IPv4 packet: 20-byte header, then an 8-byte UDP header and the payload.</summary>
        public static byte[] UdpPacket(string Src, int SrcPort, string Dst, int DstPort, byte[] Payload)
        {
            byte[] P = new byte[28 + Payload.Length];
            P[0] = 0x45; P[2] = (byte)(P.Length >> 8); P[3] = (byte)P.Length; P[8] = 64; P[9] = 17;
            IPAddress.Parse(Src).GetAddressBytes().CopyTo(P, 12);
            IPAddress.Parse(Dst).GetAddressBytes().CopyTo(P, 16);
            P[20] = (byte)(SrcPort >> 8); P[21] = (byte)SrcPort; P[22] = (byte)(DstPort >> 8); P[23] = (byte)DstPort;
            P[24] = (byte)((8 + Payload.Length) >> 8); P[25] = (byte)(8 + Payload.Length);
            Payload.CopyTo(P, 28);
            return P;
        }

        public static byte[] DnsQuery(ushort Id, string Name)
        {
            System.Collections.Generic.List<byte> Q = new System.Collections.Generic.List<byte> { (byte)(Id >> 8), (byte)Id, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0 };
            foreach (string Label in Name.Split('.'))
            {
                Q.Add((byte)Label.Length);
                Q.AddRange(Encoding.ASCII.GetBytes(Label));
            }
            Q.AddRange(new byte[] { 0, 0, 1, 0, 1 });
            return Q.ToArray();
        }

        public static void WaitFor(Func<bool> Done, int Milliseconds, string What)
        {
            DateTime Until = DateTime.Now.AddMilliseconds(Milliseconds);
            while (!Done())
            {
                Assert.True(DateTime.Now < Until, "timed out: " + What);
                Thread.Sleep(20);
            }
        }
    }

    /// <summary>The driver stand-in stubs/FakeDriver, seen from the test side.</summary>
    internal static class FakeDriver
    {
        private delegate void QueueRecordFn(byte[] Record, int Length);
        private delegate int TakeSentFn(byte[] Buffer, int Capacity, int Milliseconds);
        private delegate int GetValueFn(int What);

        public static void FakeDriver_QueueRecord(byte[] Record, int Length)
        {
            Engine.DriverFunction<QueueRecordFn>("FakeDriver_QueueRecord")(Record, Length);
        }

        public static int FakeDriver_TakeSent(byte[] Buffer, int Capacity, int Milliseconds)
        {
            return Engine.DriverFunction<TakeSentFn>("FakeDriver_TakeSent")(Buffer, Capacity, Milliseconds);
        }

        /// <summary>0 DNS port, 1 TCP forwarder port, 2 rule count, 3 services created.</summary>
        public static int FakeDriver_GetValue(int What)
        {
            return Engine.DriverFunction<GetValueFn>("FakeDriver_GetValue")(What);
        }

        /// <summary>Queues a record: byte 0 is the kind, bytes 2..5 the flow group id, the body starts at 8.</summary>
        public static void Queue(byte Kind, uint FlowGroupId, byte[] Body)
        {
            byte[] R = new byte[8 + Body.Length];
            R[0] = Kind;
            BitConverter.GetBytes(FlowGroupId).CopyTo(R, 2);
            Body.CopyTo(R, 8);
            FakeDriver_QueueRecord(R, R.Length);
        }

        /// <summary>Waits for a record the engine injected whose UDP source port is SrcPort.</summary>
        public static byte[] TakeUdpFrom(int SrcPort, int Milliseconds)
        {
            DateTime Until = DateTime.Now.AddMilliseconds(Milliseconds);
            byte[] B = new byte[70000];
            while (DateTime.Now < Until)
            {
                int N = FakeDriver_TakeSent(B, B.Length, 200);
                if (N > 36 && B[17] == 17 && ((B[28] << 8) + B[29]) == SrcPort)
                {
                    byte[] R = new byte[N];
                    Array.Copy(B, R, N);
                    return R;
                }
            }
            return null;
        }
    }
}
