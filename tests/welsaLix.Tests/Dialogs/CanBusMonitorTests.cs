using System;
using System.Linq;
using System.Threading;
using FTD2XX_NET;
using welsaLix.Hardware.UCI.Base;
using welsaLix.ViewModels;
using Xunit;

namespace welsaLix.Tests.Dialogs
{
    // The UCI API and the device stand-in are static: these tests run one after the other with the others on the device.
    [Collection("UCI device")]
    public class CanBusMonitorTests : IDisposable
    {
        private const ushort CanRx = 0x1001;

        public void Dispose()
        {
            if (General.IsOpen)
            {
                General.CloseDevice();
            }
            UciDevice.Unplug();
        }

        private static void Identification()
        {
            UciDevice.QueueReply(0, (ushort)FtdiInterface.CommandResponseByte.CommandId_Identification, new byte[134]);
        }

        // CAN receive: [frame type(2), count(2), id(4), length, payload]
        private static void Frame(uint id, params byte[] payload)
        {
            UciDevice.QueueReply(1, CanRx, new byte[] { 0, 0, 0, 1, (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id, (byte)payload.Length }.Concat(payload).ToArray());
        }

        [Fact]
        public void MonitorCountsFramesPerIdAndTheirCycleTimes()
        {
            UciDevice.Plug("UC0014");
            Identification();
            InterfaceStatus status = new InterfaceStatus();
            status.Update(false);                                   // the status loop opens the tool
            status.Update(false);                                   // and starts its application
            Assert.True(General.ApplicationStarted, General.ErrorDescription);

            Frame(0x200, 1);
            Frame(0x100, 2, 3);
            Frame(0x200, 4);
            Frame(0x200, 5);
            object view = new object();
            CanLoggerModel monitor = new CanLoggerModel { Dispatch = action => { lock (view) action(); } };
            monitor.RunLogger(500000);

            TimedCanMessage[] rows = null;
            Assert.True(SpinWait.SpinUntil(() => { lock (view) { rows = monitor.SortedItems.ToArray(); } return rows.Sum(r => r.Count) == 4; }, 5000), monitor.StrLoggerError);
            Thread.Sleep(300);                                      // later updates count nothing twice
            lock (view)
            {
                rows = monitor.SortedItems.ToArray();
            }

            TimedCanMessage[] frames = monitor.Items.ToArray();
            Assert.Equal(new uint[] { 0x200, 0x100, 0x200, 0x200 }, frames.Select(f => f.Id));
            Assert.Equal(new uint[] { 0x100, 0x200 }, rows.Select(r => r.Id));
            Assert.Equal(new[] { 1, 3 }, rows.Select(r => r.Count));
            Assert.Equal(frames[3].Time - frames[2].Time, rows[1].CurrentCycleTime);
            Assert.Equal(new[] { frames[3].Time - frames[2].Time, 0, frames[2].Time - frames[0].Time }, rows[1].AveragesTab);

            // export: 17 bytes a frame, in the order received
            byte[] export = monitor.ToArray();
            Assert.Equal(4 * 17, export.Length);
            Assert.Equal(new byte[] { 0x00, 0x01, 0, 0, 2, 2, 3 }, export.Skip(17).Take(7));

            // stop: the monitor hands the tool back to the status loop, which closes, reopens and restarts it
            monitor.tokenSource.Cancel();
            Assert.True(SpinWait.SpinUntil(() => General.CloseRequested, 5000));
            Identification();
            for (int i = 0; i < 3; i++)
            {
                status.Update(false);
            }
            Assert.True(SpinWait.SpinUntil(() => !monitor.IsLoggerRunning, 5000));
            Assert.True(General.ApplicationStarted);
        }
    }
}
