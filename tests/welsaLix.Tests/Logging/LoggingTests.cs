using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using bravelia.ASAP2;
using bravelia.ASAP2.WELSALIX;
using bravelia.ASAP2.WELSALIX.Protocols;
using bravelia.Comm.CAN;
using bravelia.MDF;
using FTD2XX_NET;
using welsaLix.Common;
using welsaLix.Common.Comm;
using welsaLix.Hardware.UCI.Base;
using welsaLix.Hardware.UCI.Communication;
using welsaLixChartLib;
using Xunit;

namespace welsaLix.Tests.Logging
{
    // b-Flash logging through welsaLixCAN and the UCI device stand-in; the ECU's ISO-TP replies are queued by each test.
    [Collection("UCI device")]
    public class LoggingTests : IDisposable
    {
        private const string Measurements = @"
    /begin COMPU_METHOD CM_TENTH """" LINEAR ""%5.1"" ""V"" COEFFS_LINEAR 0.1 0 /end COMPU_METHOD
    /begin MEASUREMENT Volt """" UWORD CM_TENTH 1 100 0 6000 ECU_ADDRESS 0x1000 BYTE_ORDER MSB_FIRST
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF401 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
    /begin MEASUREMENT Gear """" UBYTE NO_COMPU_METHOD 1 100 0 8 ECU_ADDRESS 0x1002
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF402 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
    /begin MEASUREMENT Speed """" UWORD NO_COMPU_METHOD 1 100 0 65535 ECU_ADDRESS 0x2000 BYTE_ORDER MSB_FIRST
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF403 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT";

        // without RetryCountIfNoResponse: each request is still sent once
        private const string Ecu = "Baudrate 500000 TxId 0x7E0 RxId 0x7E8 Timeout 100 TesterPresentCmd 0x3E 0x00";

        private LogByAdrMaster adrMaster;
        private LogByIdMaster idMaster;

        public void Dispose()
        {
            adrMaster?.stopMeasurements(false);
            idMaster?.stopMeasurements(false);
            Thread.Sleep(300);                                   // the measuring thread ends its last request
            if (General.IsOpen)
                General.CloseDevice();
            UciDevice.Unplug();
        }

        private static A2LPROJECT Project(string config) => A2LParser.Parse(@"ASAP2_VERSION 1 71
/begin PROJECT P """" /begin MODULE M """"
    /begin IF_DATA WELSALIX " + config + @" /end IF_DATA" + Measurements + @"
/end MODULE /end PROJECT");

        private static DAQMeasurement Meas(A2LPROJECT project, string name) => new DAQMeasurement(project.MeasDict[name], 0);

        // Plugs the interface and starts its application as the status loop does; the next two voltage reads give 12 V.
        internal static InterfaceStatus StartInterface()
        {
            UciDevice.Plug("UC0300");
            byte[] identification = new byte[134];
            UciDevice.QueueReply(0, (ushort)FtdiInterface.CommandResponseByte.CommandId_Identification, identification);
            var status = new InterfaceStatus();
            status.Update(false);
            status.Update(false);
            byte[] adc = new byte[30];
            adc[2 * 5] = adc[2 * 6] = 0x2E; adc[2 * 5 + 1] = adc[2 * 6 + 1] = 0xE0;      // VCU, VJACK 12 V
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.GPIO_GET_ADC, adc);
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.GPIO_GET_ADC, adc);
            return status;
        }

        // Starts the interface and opens welsaLixCAN on the configuration.
        private static welsaLixCAN Open(WELSALIX_BASE_CONFIG config)
        {
            StartInterface();
            var can = new welsaLixCAN(null);
            Assert.True(can.open(new CANConfiguration(0, CANBaudrate._500kBit) { Tag = config }));
            UciDevice.ClearReceived();
            return can;
        }

        internal static void Reply(params byte[] payload)
        {
            UciDevice.QueueReply(1, (ushort)FtdiInterface.CommandResponseByte.ISOTP_A_RX,
                new byte[] { 0, 0, 0x07, 0xE8, 1, 0, 0, (byte)payload.Length }.Concat(payload).ToArray());
        }

        private static byte[] Bytes(string hex) => hex.Split('-').Select(h => System.Convert.ToByte(h, 16)).ToArray();

        internal static List<string> Requests() => UciDevice.Received()
            .Where(c => c.Code == (ushort)FtdiInterface.CommandResponseByte.ISOTP_A_TX)
            .Select(c => BitConverter.ToString(c.Payload.Skip(8).ToArray())).ToList();

        private static double Phys(bravelia.Comm.CommMaster master, DAQMeasurement meas)
        {
            Assert.True(master.getDAQPhysValue(meas.Measurement, 0, 0, out double value));
            return value;
        }

        private LogByAdrMaster ConnectByAddress(A2LPROJECT project)
        {
            var config = project.getNode<WELSALIX_LOG_BY_ADDRESS>(true);
            adrMaster = new LogByAdrMaster(Open(config), config);
            Reply(0x7E, 0x00);
            Assert.True(adrMaster.Connect());
            return adrMaster;
        }

        [Fact]
        public void LogByAddress_MergesNeighboursAndGivesPhysicalValues()
        {
            var project = Project("/begin WELSALIX_LOG_BY_ADDRESS " + Ecu + " /end WELSALIX_LOG_BY_ADDRESS");
            var master = ConnectByAddress(project);
            var meas = new[] { "Speed", "Gear", "Volt" }.Select(n => Meas(project, n)).ToList();
            master.configureMeasurements(meas);
            Reply(0x63, 0x01, 0xF4, 0x07);                                 // 0x1000..0x1002: Volt 500, Gear 7
            Reply(0x63, 0x12, 0x34);                                       // 0x2000: Speed 0x1234

            Assert.True(master.startMeasurements(false));

            Assert.Equal(new[] { "3E-00", "23-14-00-00-10-00-03", "23-14-00-00-20-00-02" }, Requests().Take(3));
            Assert.Equal(50.0, Phys(master, Meas(project, "Volt")));
            Assert.Equal(7.0, Phys(master, Meas(project, "Gear")));
            Assert.Equal(0x1234, Phys(master, Meas(project, "Speed")));
        }

        [Fact]
        public void LogByIdentifier_PacksDidsUpToTheResponseLimit()
        {
            var project = Project("/begin WELSALIX_LOG_BY_IDENTIFIER " + Ecu + " Service 0x22 DIDSize 2 MaxResSize 10 /end WELSALIX_LOG_BY_IDENTIFIER");
            var config = project.getNode<WELSALIX_LOG_BY_IDENTIFIER>(true);
            idMaster = new LogByIdMaster(Open(config), config);
            Reply(0x7E, 0x00);
            Assert.True(idMaster.Connect());
            // each DID alone (records 4, 1, 2 bytes), then packing trials by record size: F402, F402+F401 (9 <= 10), F403
            Reply(0x62, 0xF4, 0x03, 0, 0, 0, 0);
            Reply(0x62, 0xF4, 0x02, 0);
            Reply(0x62, 0xF4, 0x01, 0, 0);
            Reply(0x62, 0xF4, 0x02, 0);
            Reply(0x62, 0xF4, 0x02, 0, 0xF4, 0x01, 0, 0);
            Reply(0x62, 0xF4, 0x03, 0, 0, 0, 0);
            var meas = new[] { "Volt", "Gear", "Speed" }.Select(n => Meas(project, n)).ToList();
            idMaster.configureMeasurements(meas);
            // speed's DID 0xF403 has a 4-byte record: its UWORD stands in the first two bytes
            Reply(0x62, 0xF4, 0x02, 3, 0xF4, 0x01, 0x00, 0x7B);
            Reply(0x62, 0xF4, 0x03, 0x03, 0xE8, 0xFF, 0xFF);

            Assert.True(idMaster.startMeasurements(false));

            Assert.Equal(new[] { "22-F4-02-F4-01", "22-F4-03" }, Requests().Skip(7).Take(2));
            Assert.Equal(12.3, Phys(idMaster, Meas(project, "Volt")), 6);
            Assert.Equal(3.0, Phys(idMaster, Meas(project, "Gear")));
            Assert.Equal(1000.0, Phys(idMaster, Meas(project, "Speed")));
        }

        [Fact]
        public void LogByIdentifier_DefinesOneDynamicDidForTheMeasurements()
        {
            var project = Project("/begin WELSALIX_LOG_BY_IDENTIFIER " + Ecu + " Service 0x22 DIDSize 2" +
                " /begin BF_DYNAMIC_DID DefineDIDFmt CLEAR_PATCH DIDBase 0xF300 DIDCount 1 /end BF_DYNAMIC_DID /end WELSALIX_LOG_BY_IDENTIFIER");
            var config = project.getNode<WELSALIX_LOG_BY_IDENTIFIER>(true);
            idMaster = new LogByIdMaster(Open(config), config);
            Reply(0x7E, 0x00);
            Assert.True(idMaster.Connect());
            Reply(0x62, 0xF4, 0x02, 0);                                    // each DID alone
            Reply(0x62, 0xF4, 0x01, 0, 0);
            Reply(0x6C, 0x03);                                             // clear the defined DIDs
            Reply(0x6C, 0x01, 0xF3, 0x00);                                 // F300 = F401 (2 bytes) + F402 (1 byte)
            Reply(0x6C, 0x01, 0xF3, 0x00);
            idMaster.configureMeasurements(new[] { "Volt", "Gear" }.Select(n => Meas(project, n)).ToList());
            Reply(0x62, 0xF3, 0x00, 0x01, 0xF4, 0x05);

            Assert.True(idMaster.startMeasurements(false));

            Assert.Equal(new[] { "22-F4-02", "22-F4-01", "2C-03", "2C-01-F3-00-F4-01-01-02", "2C-01-F3-00-F4-02-01-01", "22-F3-00" },
                Requests().Skip(1).Take(6));
            Assert.Equal(50.0, Phys(idMaster, Meas(project, "Volt")), 6);
            Assert.Equal(5.0, Phys(idMaster, Meas(project, "Gear")));
        }

        [Theory]
        [InlineData("67-01-12-00", "67-02", "No", "27-02-24-34")]
        [InlineData("67-03-12-00", null, "SeedError", null)]                   // seed of another level
        [InlineData("67-01-00-00", null, "No", null)]                          // already unlocked
        [InlineData("67-01-12-00-00", null, "CalcFailed", null)]               // 3-byte seed
        [InlineData("67-01-12-00", "7F-27-35", "KeyError", "27-02-24-34")]     // key refused
        public void SecurityAccess_SendsSeedPlusInputAsKey(string seedReply, string keyReply, string expected, string key)
        {
            var project = Project("/begin WELSALIX_LOG_BY_ADDRESS " + Ecu +
                " /begin BF_UNLOCK /begin BF_SECURITY_ACCESS Session 3 Level 1 Algorithm 1 InputValues 0x1234 /end BF_SECURITY_ACCESS /end BF_UNLOCK" +
                " /end WELSALIX_LOG_BY_ADDRESS");
            var master = ConnectByAddress(project);
            Reply(0x50, 0x03);
            Reply(Bytes(seedReply));
            if (keyReply != null)
                Reply(Bytes(keyReply));

            master.configureMeasurements(new List<DAQMeasurement> { Meas(project, "Gear") });

            Assert.Equal(expected, master.UnlockResult.ToString());
            var sent = Requests();
            Assert.Equal(new[] { "3E-00", "10-03", "27-01" }, sent.Take(3));
            Assert.Equal(key, sent.Skip(3).FirstOrDefault(r => r.StartsWith("27-02")));
        }

        [Fact]
        public void Recording_IsSavedAsMdfWithTheMeasurementChannels()
        {
            var project = Project("/begin WELSALIX_LOG_BY_ADDRESS " + Ecu + " /end WELSALIX_LOG_BY_ADDRESS");
            var master = ConnectByAddress(project);
            master.configureMeasurements(new[] { "Volt", "Speed" }.Select(n => Meas(project, n)).ToList());
            var recording = new Recording(master, new MDFWriter(MDFType.MDF4));
            master.OnValuesReceived += recording.OnValuesReceived;
            Reply(0x63, 0x00, 0x7B);
            Reply(0x63, 0x00, 0x2A);
            Assert.True(master.startMeasurements(false));
            master.stopMeasurements(false);
            string path = Path.Combine(Path.GetTempPath(), "p003-recording-" + Guid.NewGuid().ToString("N") + ".mf4");
            try
            {
                Assert.Null(recording.Save(path));

                var channels = MdfFileReader.Read(path).Where(c => c.Name != "time").ToList();
                Assert.Equal(new[] { "Volt", "Speed" }, channels.Select(c => c.Name));
                Assert.Equal(new[] { 12.3 }, channels[0].Values.Select(v => Math.Round(v, 6)));
                Assert.Equal(new[] { 42.0 }, channels[1].Values);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
