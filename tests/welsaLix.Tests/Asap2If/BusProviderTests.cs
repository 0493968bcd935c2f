using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using bravelia.ASAP2If.Properties;
using bravelia.Comm.CAN;
using bravelia.Comm.LIN;
using Xunit;

namespace welsaLix.Tests.Asap2If
{
    // a CAN / LIN driver on the library's provider base: frames "on the bus" are handed in by the test
    sealed class LoopCAN : CANProvider
    {
        public readonly ConcurrentQueue<CANFrame> Bus = new ConcurrentQueue<CANFrame>();
        string mBus = "loop";

        public override bool open(CANConfiguration config) { base.open(config); start(); return true; }
        public override bool isAvailable() { return true; }
        public override int send(uint canID, byte[] data, bool sendAsCAN20 = false) { return hasSent(new CANFrame(ref mBus, canID, data, true)); }
        public override int onReceive(out CANFrame frame) { return Bus.TryDequeue(out frame) ? 0 : -1; }
        public void Receive(uint id, params byte[] data) { Bus.Enqueue(new CANFrame(ref mBus, id, data, false)); }
    }

    sealed class LoopLIN : LINProvider
    {
        public readonly ConcurrentQueue<LINFrame> Bus = new ConcurrentQueue<LINFrame>();
        string mBus = "lin";

        public override bool open(LINConfiguration config) { base.open(config); start(); return true; }
        public override bool isAvailable() { return true; }
        public override int send(byte id, byte[] data) { return hasSent(new LINFrame(ref mBus, id, data, true)); }
        public override int onReceive(out LINFrame frame) { return Bus.TryDequeue(out frame) ? 0 : -1; }
        public void Receive(byte id, params byte[] data) { Bus.Enqueue(new LINFrame(ref mBus, id, data, false)); }
        public long MsgCount { get { return mMsgTransferred; } }
    }

    [CollectionDefinition("bus logs", DisableParallelization = true)]
    public class BusLogCollection { }

    [Collection("bus logs")]
    public class BusProviderTests : IDisposable
    {
        readonly string mDir = Path.Combine(Path.GetTempPath(), "welsaLixBus" + Guid.NewGuid().ToString("N"));

        public BusProviderTests()
        {
            CANFrameQueue.Instance.LogFolder = mDir;
            J1939FrameQueue.Instance.LogFolder = mDir;
            LINFrameQueue.Instance.LogFolder = mDir;
        }

        public void Dispose()
        {
            Settings.Default.CANLogShowCMD = Settings.Default.CANLogShowRES = true;
            Settings.Default.CANIDFilter.Clear();
            Settings.Default.J1939IDFilter.Clear();
            CANFrameQueue.Instance.clear();
            J1939FrameQueue.Instance.clear();
            LINFrameQueue.Instance.clear();
            Directory.Delete(mDir, true);
        }

        static string[] ReadLog(string path)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var r = new StreamReader(s))
                return r.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        static void WaitFor(Func<bool> done)
        {
            Assert.True(SpinWait.SpinUntil(done, 5000), "timed out");
        }

        [Fact]
        public void ReceivedFrameGoesToClientsOfItsIdAndToAllFrameClients_AndBusloadIsReported()
        {
            using (var can = new LoopCAN())
            {
                var got = new ConcurrentDictionary<string, List<uint>>();
                EventHandler<CANEventArgs> client(string name) => (s, e) => got.GetOrAdd(name, _ => new List<uint>()).Add(e.Frame.ID);
                EventHandler<CANEventArgs> a = client("a"), b = client("b"), all = client("all");
                can.registerClient(0x100, a);
                can.registerClient(new uint[] { 0x200, 0x300 }, b);
                can.registerClient(all);
                Assert.Equal(3, can.ClientCount);

                can.open(new CANConfiguration(0, CANBaudrate.NotSet));
                ICANProvider bus = can;
                can.Receive(0x100, 1, 2, 3, 4, 5, 6, 7, 8);
                WaitFor(() => got.ContainsKey("all"));
                bus.getBusload(out double bits, out int msgs);   // first query starts the measurement
                Assert.Equal(0, msgs);

                can.unregisterClient(b);
                can.Receive(0x200, 9);
                WaitFor(() => got["all"].Count == 2);

                Assert.Equal(new uint[] { 0x100 }, got["a"]);
                Assert.False(got.ContainsKey("b"));
                Assert.Equal(new uint[] { 0x100, 0x200 }, got["all"]);

                Thread.Sleep(1100);
                bus.getBusload(out bits, out msgs);
                // (44 + 64) + (44 + 8) bits, 2 frames since the first query, 1.1 s ago or a little more
                Assert.InRange(bits, 160 / 4.0, 160 / 1.1);
                Assert.InRange(msgs, 1, 2);
            }
        }

        [Fact]
        public void SentAndReceivedFramesAreLoggedWithIdFilters_J1939Decoded()
        {
            Settings.Default.CANIDFilter.UnionWith(new uint[] { 0x100, 0x8CFEF117 });
            Settings.Default.J1939IDFilter.UnionWith(new uint[] { 0x8CFEF117, 0x98EAFF17 });
            using (var can = new LoopCAN())
            {
                int n = 0;
                can.registerClient((s, e) => Interlocked.Increment(ref n));
                can.open(new CANConfiguration(0, CANBaudrate.NotSet));
                Assert.Equal(2, can.sendMsg(0x100, new byte[] { 0x41, 0x22 }, false));
                can.Receive(0x100, 0x01, 0x42);
                can.Receive(0x200, 0x02);
                can.Receive(0x8CFEF117, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x70, 0x80);
                can.Receive(0x8CFEF200, 0x03);
                can.Receive(0x98EAFF17, 0x00, 0xEE, 0x00);
                WaitFor(() => n == 5);
            }

            string[] canLog = ReadLog(CANFrameQueue.Instance.LogFilePath);
            Assert.Equal("Time[s];Source;ID;Len;Data;ASCII", canLog[0]);
            Assert.Equal(4, canLog.Length);
            Assert.EndsWith(";\"loop\";\"Tx 100\";2;\"41 22\";\"A.\"", canLog[1]);
            Assert.EndsWith(";\"loop\";\"Rx 100\";2;\"01 42\";\".B\"", canLog[2]);
            Assert.Contains("\"Rx CFEF117(X)\";8;", canLog[3]);

            string[] j1939Log = ReadLog(J1939FrameQueue.Instance.LogFilePath);
            Assert.Equal(3, j1939Log.Length);
            Assert.EndsWith(";\"loop\";\"CFEF117\";3;0;\"PDU2\";241;65265;23;8;\"10 20 30 40 50 60 70 80\";\". 0@P`p.\"", j1939Log[1]);
            Assert.Contains(";\"PDU1\";255;59904;23;", j1939Log[2]);   // a PDU1 PGN leaves out the destination address
        }

        [Theory]
        [InlineData(true, true, "Tx,Rx")]
        [InlineData(false, true, "Rx")]
        [InlineData(true, false, "Tx")]
        public void CanLogKeepsSentOrReceivedFramesAsSet(bool showCmd, bool showRes, string expected)
        {
            Settings.Default.CANLogShowCMD = showCmd;
            Settings.Default.CANLogShowRES = showRes;
            string bus = "b";
            CANFrameQueue.Instance.enqueueFrame(new CANFrame(ref bus, 0x7E0, new byte[] { 1 }, true), null);
            CANFrameQueue.Instance.enqueueFrame(new CANFrame(ref bus, 0x7E8, new byte[] { 2 }, false), null);

            string[] log = ReadLog(CANFrameQueue.Instance.LogFilePath);
            Assert.Equal(expected, string.Join(",", log.Skip(1).Select(l => l.Split(';')[2].Substring(1, 2))));
        }

        [Fact]
        public void ReceivedLinFrameIsLoggedAndCountedOnce()
        {
            using (var lin = new LoopLIN())
            {
                var all = new List<byte>();
                var byId = new List<byte>();
                lin.registerClient((s, e) => { lock (all) all.Add(e.Frame.ID); });
                lin.registerClient(0x21, (s, e) => { lock (byId) byId.Add(e.Frame.ID); });
                lin.open(new LINConfiguration(0x3C, 19200));
                lin.Receive(0x21, 0xAA);
                lin.Receive(0x22, 0xBB);
                WaitFor(() => { lock (all) return all.Count == 2; });
                Thread.Sleep(50);

                Assert.Equal(new byte[] { 0x21 }, byId);
                Assert.Equal(2, lin.MsgCount);
                string[] log = ReadLog(LINFrameQueue.Instance.LogFilePath);
                Assert.Equal(3, log.Length);
                Assert.Contains("\"Rx 21\";1;\"AA\"", log[1]);
            }
        }
    }
}
