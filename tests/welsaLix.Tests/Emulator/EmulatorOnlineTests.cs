using System;
using System.Threading;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;
using FTD2XX_NET;
using welsaLix.Common;
using welsaLix.Common.Comm;
using welsaLix.Emulator;
using welsaLix.Hardware.UCI.Base;
using Xunit;
using static welsaLix.Tests.Logging.LoggingTests;

namespace welsaLix.Tests.Emulator
{
    // What EmulatorCtrl.Connect does with the A2L's online connection: the open editors' axis inputs are measured.
    [Collection("UCI device")]
    public class EmulatorOnlineTests : IDisposable
    {
        private const string A2l = @"ASAP2_VERSION 1 71
/begin PROJECT P """" /begin MODULE M """"
    /begin IF_DATA WELSALIX /begin WELSALIX_LOG_BY_IDENTIFIER Baudrate 500000 TxId 0x7E0 RxId 0x7E8 Timeout 100
      RetryCountIfNoResponse 1 TesterPresentCmd 0x3E 0x00 Service 0x22 DIDSize 2 /end WELSALIX_LOG_BY_IDENTIFIER /end IF_DATA
    /begin MEASUREMENT Gear """" UBYTE NO_COMPU_METHOD 1 100 0 8 ECU_ADDRESS 0x1002
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF402 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
    /begin RECORD_LAYOUT RL_CURVE NO_AXIS_PTS_X 1 UBYTE AXIS_PTS_X 2 UBYTE INDEX_INCR DIRECT FNC_VALUES 3 UBYTE COLUMN_DIR DIRECT /end RECORD_LAYOUT
    /begin CHARACTERISTIC Shift """" CURVE 0x4000 RL_CURVE 0 NO_COMPU_METHOD 0 255
      /begin AXIS_DESCR STD_AXIS Gear NO_COMPU_METHOD 3 0 8 /end AXIS_DESCR
    /end CHARACTERISTIC
/end MODULE /end PROJECT";

        private CommMaster master;

        public void Dispose()
        {
            master?.stopMeasurements(false);
            Thread.Sleep(300);                                   // the measuring thread ends its last request
            if (General.IsOpen)
                General.CloseDevice();
            UciDevice.Unplug();
        }

        [Fact]
        public void Connected_CurveOperatingPoint_IsTheMeasuredInput()
        {
            var a2l = new A2LData(A2LParser.Parse(A2l));
            a2l.OnlineCtrl = new A2LData.OnlineControl(a2l, new welsaLixCAN(null));
            var ecu = new EmulatorMemoryData(a2l.Project, new MemoryImage(0x4000, new byte[16]), null);
            var curve = (A2LCHARACTERISTIC)a2l.Project.CharDict["Shift"];

            StartInterface();
            Reply(0x7E, 0x00);                                         // the online connection, then Connect
            master = a2l.OnlineCtrl.EnsureConnected();
            Reply(0x7E, 0x00);
            Assert.True(master.Connect());
            Reply(0x62, 0xF4, 0x02, 0);                                // record size of the DID
            for (int i = 0; i < 10; i++)
                Reply(0x62, 0xF4, 0x02, 5);                            // the values polled
            var input = curve.getNodeList<A2LAXIS_DESCR>(false)[0].RefMeasurement;    // the curve editor's MeasureList
            ecu.StartMeasuring(master, new[] { input });

            // what DocumentMultiValues.UpdateOperatingPoint reads for the curve's axis input
            Assert.True(ecu.Tag.Master.getDAQPhysValue(input, out double value));
            Assert.Equal(5.0, value);
        }
    }
}
