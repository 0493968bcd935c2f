using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FTD2XX_NET;
using bravelia.ASAP2;
using welsaLix.Common;
using welsaLix.Common.Comm;
using welsaLix.Hardware.UCI.Base;
using welsaLix.Logger;
using Xunit;
using static welsaLix.Tests.Logging.LoggingTests;

namespace welsaLix.Tests.Logger
{
    // What the logger's timer does with an open project: the master a group connected measures the gauged elements.
    [Collection("UCI device")]
    public class LoggerOnlineTests : IDisposable
    {
        private const string A2l = @"ASAP2_VERSION 1 71
/begin PROJECT P """" /begin MODULE M """"
    /begin IF_DATA WELSALIX /begin WELSALIX_LOG_BY_IDENTIFIER Baudrate 500000 TxId 0x7E0 RxId 0x7E8 Timeout 100
      RetryCountIfNoResponse 1 TesterPresentCmd 0x3E 0x00 Service 0x22 DIDSize 2 /end WELSALIX_LOG_BY_IDENTIFIER /end IF_DATA
    /begin MEASUREMENT Gear """" UBYTE NO_COMPU_METHOD 1 100 0 8 ECU_ADDRESS 0x1002
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF402 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
    /begin MEASUREMENT WheelSpd """" UWORD NO_COMPU_METHOD 1 100 0 65535 ECU_ADDRESS 0x1010 MATRIX_DIM 2 1 1 BYTE_ORDER MSB_FIRST
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF420 0xF421 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
/end MODULE /end PROJECT";

        private const string A2lByAddress = @"ASAP2_VERSION 1 71
/begin PROJECT P """" /begin MODULE M """"
    /begin IF_DATA WELSALIX /begin WELSALIX_LOG_BY_ADDRESS Baudrate 500000 TxId 0x7E0 RxId 0x7E8 Timeout 100 TesterPresentCmd 0x3E 0x00 /end WELSALIX_LOG_BY_ADDRESS /end IF_DATA
    /begin MEASUREMENT Gear """" UBYTE NO_COMPU_METHOD 1 100 0 8 ECU_ADDRESS 0x1002 /end MEASUREMENT
    /begin MEASUREMENT Speed """" UWORD NO_COMPU_METHOD 1 100 0 65535 ECU_ADDRESS 0x2000 BYTE_ORDER MSB_FIRST /end MEASUREMENT
/end MODULE /end PROJECT";

        private readonly string a2l = Path.Combine(Directory.CreateTempSubdirectory("logger").FullName, "ecu.a2l");
        private LoggerProject project;

        public void Dispose()
        {
            project?.Disconnect();
            Thread.Sleep(300);                                   // the measuring thread ends its last request
            if (General.IsOpen)
                General.CloseDevice();
            UciDevice.Unplug();
            Directory.Delete(Path.GetDirectoryName(a2l), true);
        }

        // Disconnect as the Disconnect button does, while the status loop closes and reopens the interface.
        private void DisconnectWithStatusLoop(InterfaceStatus status)
        {
            var closed = new CancellationTokenSource();
            UciDevice.QueueReply(0, (ushort)FtdiInterface.CommandResponseByte.CommandId_Identification, new byte[134]);
            var statusLoop = Task.Run(() => { while (!closed.IsCancellationRequested) { status.Update(false); Thread.Sleep(50); } });
            project.Disconnect();
            closed.Cancel();
            statusLoop.Wait();
            Assert.False(project.A2L.OnlineCtrl.Master.Connected);
            Assert.Null(project.UpdateMeasurements());
        }

        [Fact]
        public void ConnectedMaster_MeasuresTheGaugedElementsUntilDisconnected()
        {
            File.WriteAllText(a2l, A2l);
            project = LoggerProject.Open(new[] { a2l }, out string message);
            var gear = project.A2L.Project.MeasDict["Gear"];
            var wheelSpd = project.A2L.Project.MeasDict["WheelSpd"];
            project.Store.Sheets[0].Groups.Add(new ProjectStore.MGroup { Gauges = { new ProjectStore.MGauge(GaugeType.Text, gear, 0, 0),
                new ProjectStore.MGauge(GaugeType.Text, wheelSpd, 0, 0), new ProjectStore.MGauge(GaugeType.Text, wheelSpd, 1, 0) } });
            project.Save();
            project = LoggerProject.Open(new[] { project.FileName }, out message);
            Assert.Null(project.UpdateMeasurements());                 // offline

            // the interface (12 V supply) and the ECU answer as a group's "+" connects
            var status = StartInterface();
            Reply(0x7E, 0x00);
            Assert.NotNull(project.A2L.OnlineCtrl.EnsureConnected());

            Reply(0x62, 0xF4, 0x21, 0, 0);                             // record size of each DID
            Reply(0x62, 0xF4, 0x20, 0, 0);
            Reply(0x62, 0xF4, 0x02, 0);
            Reply(0x62, 0xF4, 0x02, 0);                                // packing trials
            Reply(0x62, 0xF4, 0x02, 0, 0xF4, 0x21, 0, 0);
            Reply(0x62, 0xF4, 0x02, 0, 0xF4, 0x21, 0, 0, 0xF4, 0x20, 0, 0);
            for (int i = 0; i < 10; i++)
                Reply(0x62, 0xF4, 0x02, 5, 0xF4, 0x21, 0x00, 0xC8, 0xF4, 0x20, 0x00, 0x64);   // the values polled
            var master = project.UpdateMeasurements();

            Assert.True(project.A2L.OnlineCtrl.Master.Connected);
            Assert.Contains("22-F4-02-F4-21-F4-20", Requests());
            Assert.True(master.getDAQPhysValue(gear, 0, 0, out double value));
            Assert.Equal(5.0, value);
            Assert.True(master.getDAQPhysValue(wheelSpd, 0, 0, out double wheel0));
            Assert.True(master.getDAQPhysValue(wheelSpd, 1, 0, out double wheel1));    // the element's own DID F421
            Assert.Equal((100.0, 200.0), (wheel0, wheel1));
            Assert.Same(master, project.UpdateMeasurements());

            DisconnectWithStatusLoop(status);
            var recorded = welsaLixChartLib.MdfFileReader.Read(project.LastRecordingFile);   // what was measured, for the Viewer
            Assert.Contains(recorded, c => c.Name == "Gear" && c.Values.Length > 0 && c.Values[0] == 5.0);
        }

        [Fact]
        public void ByAddress_TheHostConnectsAndMeasuresTheGaugedElementsUntilDisconnected()
        {
            File.WriteAllText(a2l, A2lByAddress);
            project = LoggerProject.Open(new[] { a2l }, out string message);
            var status = StartInterface();
            Assert.Null(project.UpdateMeasurements());                 // no gauges: not connected

            Reply(0x7E, 0x00);                                         // the ECU answers the master's tester present
            for (int i = 0; i < 10; i++)
            {
                Reply(0x63, 0x05);                                     // Gear
                Reply(0x63, 0x03, 0xE8);                               // Speed
            }
            foreach (string name in new[] { "Gear", "Speed" })         // the gauges picked, as a group adds them
                project.A2L.MeasureDict.Add(new DAQMeasurement(project.A2L.Project.MeasDict[name], 0));
            var master = project.UpdateMeasurements();

            Assert.IsType<LogByAdrMaster>(master);
            Assert.Equal(new[] { "3E-00", "23-14-00-00-10-02-01", "23-14-00-00-20-00-02" }, Requests().Take(3));
            Assert.True(master.getDAQPhysValue(project.A2L.Project.MeasDict["Gear"], 0, 0, out double gear));
            Assert.True(master.getDAQPhysValue(project.A2L.Project.MeasDict["Speed"], 0, 0, out double speed));
            Assert.Equal((5.0, 1000.0), (gear, speed));

            DisconnectWithStatusLoop(status);
            var recorded = welsaLixChartLib.MdfFileReader.Read(project.LastRecordingFile);
            Assert.Equal(5.0, recorded.Single(c => c.Name == "Gear").Values[0]);
            Assert.Equal(1000.0, recorded.Single(c => c.Name == "Speed").Values[0]);
        }
    }
}
