using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.ASAP2.WELSALIX;
using bravelia.ASAP2.XCP;
using bravelia.Helpers;
using Xunit;

namespace welsaLix.Tests.A2l
{
    public class A2lTests
    {
        private static string Here([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        private static readonly A2LPROJECT Project = A2LParser.Load(Path.Combine(Here(), "small.a2l"));

        private static A2LCHARACTERISTIC Char(string name) => (A2LCHARACTERISTIC)Project.CharDict[name];

        /// <summary>Calibration segment 0x1000..0x10FF holding Speed_Lim, State_Default, Curve1 and Map1.</summary>
        private static MemoryImage Image()
        {
            var b = new byte[0x100];
            b[0] = 104;                                   // Speed_Lim raw 104 = 50 km/h
            b[2] = 2;                                     // State_Default "Error"
            byte[] curve = { 3, 0xE8, 0x03, 0xD0, 0x07, 0xB8, 0x0B, 5, 0, 10, 0, 20, 0 };
            curve.CopyTo(b, 0x10);                        // 3 points 1000/2000/3000, values 5/10/20 (x10)
            byte[] map = { 3, 2, 16, 32, 48, 1, 2, 0, 100, 0, 200, 1, 44, 1, 144, 1, 244, 2, 88 };
            map.CopyTo(b, 0x40);                          // x 16/32/48, y 1/2, rows 100 200 300 / 400 500 600 (big endian)
            byte[] axis = { 3, 0xEC, 0xFF, 0, 0, 80, 0 };
            axis.CopyTo(b, 0x80);                         // shared axis -20/0/80 (SWORD)
            new[] { 1.5f, -2.25f, 0.125f }.SelectMany(System.BitConverter.GetBytes).ToArray().CopyTo(b, 0x90);
            return new MemoryImage(0x1000, b);
        }

        [Fact]
        public void Reader_GivesMeasurementsCharacteristicsAndWelsalixConfig()
        {
            var speed = Project.MeasDict["Engine_Speed"];
            Assert.Equal((0x2000u, DATA_TYPE.UWORD, 0.0, 8000.0), (speed.Address, speed.DataType, speed.LowerLimit, speed.UpperLimit));
            Assert.Equal(("1/min", 1, CONVERSION_TYPE.LINEAR), (speed.Unit, speed.DecimalCount, speed.RefCompuMethod.ConversionType));
            Assert.Equal("engine speed" + System.Environment.NewLine + "from crank sensor", speed.getDescriptionAndAnnotation(true));
            var status = Project.MeasDict["Status"];
            Assert.Equal((0x0Cul, 0xF40Cu, 16, true), (status.BitMask, status.DIDs[0].Value & 0xFFFF, A2LMEASUREMENT.GetBitOffset(status.DIDs[0].Value), status.getNode<WELSALIX_BF_BLOB>(false).IsPreselected(0)));

            var curve = Char("Curve1");
            Assert.Equal((CHAR_TYPE.CURVE, 0x1010u, "rpm", false), (curve.CharType, curve.Address, curve.Unit, curve.isReadOnly()));
            Assert.Equal((0.0, 1000.0, 1, "RL_CURVE"), (curve.LowerLimit, curve.UpperLimit, curve.DecimalCount, curve.RefRecordLayout.Name));
            var axis = curve.getNodeList<A2LAXIS_DESCR>(false).Single();
            Assert.Equal((AXIS_TYPE.STD_AXIS, 4, speed), (axis.AxisType, axis.MaxAxisPoints, axis.RefMeasurement));
            var func = Project.getNode<A2LMODULE>(false).enumChildNodes<A2LREFBASE>().Single(f => f.Type == A2LType.tfunction);
            Assert.Equal(new[] { "Curve1", "Map1", "Engine_Speed" }, func.enumChildNodes<A2LREFERENCE>().SelectMany(r => r.ReferencedNodes).Select(n => n.Name));

            var cfg = Project.getNode<A2LMODULE>(false).getNode<WELSALIX_LOG_BY_IDENTIFIER>(false);
            Assert.Equal((0x7E0u, 0x7E8u, (byte)2, 250.0, true), (cfg.TxId, cfg.RxId, cfg.DIDSize, cfg.Timeout, cfg.NoPadding));
            Assert.Equal(new byte[] { 0x3E, 0x80 }, cfg.TesterPresentCmd);
            var dyn = cfg.getNode<BF_DYNAMIC_DID>(false);
            Assert.Equal((DefineDIDFmt.DIRECT_DIDs, (ushort)0xF300, 4), (dyn.DefineDIDFmt, dyn.DIDBase, dyn.DIDCount));
            Assert.Equal(new[] { 0x1234 }, cfg.getNode<BF_UNLOCK>(false).getNode<BF_SECURITY_ACCESS>(false).InputValues);
            var xcp = Project.getNode<A2LMODULE>(false).getNode<A2LXCP_MEDIA>(false);
            Assert.Equal(2000000u, xcp.getNode<A2LXCP_CAN_FD>(false).DataTransferBaudrate);
        }

        [Theory]
        [InlineData("Speed_Lim", 104.0, 50.0)]     // rational: raw = 2*phys + 4
        [InlineData("Curve1", 7.0, 70.0)]          // linear: phys = 10*raw
        [InlineData("Gain", 15.0, 250.0)]          // table, interpolated between 10→100 and 20→400
        [InlineData("Volt", 16.0, 7.0)]            // formula sqrt(X1)*2 - 1, inverted numerically
        public void NumericConversion_RawToPhysicalAndBack(string name, double raw, double phys)
        {
            var cm = Char(name).RefCompuMethod;
            Assert.Equal(phys, cm.toPhysical(raw), 9);
            Assert.Equal(raw, cm.toRaw(phys), 6);
        }

        [Fact]
        public void VerbalConversion_RawToTextAndBack()
        {
            var vtab = (A2LCOMPU_VTAB)Char("State_Default").RefCompuMethod.RefCompuTab;
            Assert.Equal(("On", 2.0, "invalid"), (vtab.toPhysical(1), vtab.toRaw("Error"), vtab.toPhysical(7)));
            Assert.Equal("Error", CharacteristicValue.createValue(Image(), Char("State_Default"), ValueObjectFormat.Physical).toSingleValue());
        }

        [Fact]
        public void Curve_ReadAndAddWrittenBack()
        {
            var img = Image();
            var v = CharacteristicValue.createValue(img, Char("Curve1"), ValueObjectFormat.Physical);
            Assert.Equal(new[] { 1000.0, 2000.0, 3000.0 }, v.AxisValue[0]);
            Assert.Equal(new[] { 50.0, 100.0, 200.0 }, (double[])v.Value);
            v.modifyValue(20, false, CharacteristicValue.modifyAddFunc, new List<int[]> { new[] { 1, 0, 0 } });
            CharacteristicValue.setValue(img, v);
            Assert.Equal(new byte[] { 5, 0, 12, 0, 20, 0 }, img.Read(0x1017, 6));
        }

        [Fact]
        public void Map_ReadAndAddWrittenBackBigEndian()
        {
            var img = Image();
            var v = CharacteristicValue.createValue(img, Char("Map1"), ValueObjectFormat.Physical);
            Assert.Equal(new[] { 16.0, 32.0, 48.0 }, v.AxisValue[0]);
            Assert.Equal(new[] { 1.0, 2.0 }, v.AxisValue[1]);
            var map = (double[,])v.Value;
            Assert.Equal((300.0, 500.0), (map[2, 0], map[1, 1]));
            Assert.Equal(("500", "48"), (v.toSingleValue(1, 1, 0), v.toSingleValue(2, -1, 0)));
            v.modifyValue(1, false, CharacteristicValue.modifyAddFunc, new List<int[]> { new[] { 2, 0, 0 } });
            CharacteristicValue.setValue(img, v);
            Assert.Equal(new byte[] { 0x01, 0x2D, 0x01, 0x90 }, img.Read(0x104B, 4));
        }

        [Fact]
        public void CommonAxisCurve_FloatValuesAndAxisStepWrittenBack()
        {
            var img = Image();
            var v = CharacteristicValue.createValue(img, Char("Curve2"), ValueObjectFormat.Physical);
            Assert.Equal(new[] { -20.0, 0.0, 80.0 }, v.AxisValue[0]);
            Assert.Equal(new[] { 1.5, -2.25, 0.125 }, (double[])v.Value);
            Assert.Equal(new A2LNODE[] { Char("Curve2") }, Project.CharDict["Temp_Axis"].getRefNodes());
            v.modifyValue(0.5, false, CharacteristicValue.modifyAddFunc, new List<int[]> { new[] { 2, 0, 0 } });
            CharacteristicValue.setValue(img, v);
            Assert.Equal(System.BitConverter.GetBytes(0.625f), img.Read(0x1098, 4));
            Assert.True(v.increment(img, AxisValueType.Axis1, 1, new[] { 1 }));      // 0 → 1
            Assert.False(v.increment(img, AxisValueType.Axis1, 100, new[] { 1 }));   // 101 would pass the next point 80
            Assert.Equal(new byte[] { 0xEC, 0xFF, 1, 0, 80, 0 }, img.Read(0x1081, 6));
        }

        [Theory]
        [InlineData(2, true, 106)]      // 50 + 2 * 0.5 km/h = 51 → raw 106
        [InlineData(200, false, 104)]   // 50 + 100 km/h is above the upper limit 100: refused, image unchanged
        [InlineData(-120, false, 104)]  // below the lower limit 0
        public void Increment_InsideLimitsWrittenOutsideRefused(int steps, bool accepted, int rawAfter)
        {
            var img = Image();
            var v = CharacteristicValue.createValue(img, Char("Speed_Lim"), ValueObjectFormat.Physical);
            Assert.Equal(accepted, v.increment(img, steps, new List<int[]>()));
            Assert.Equal(new byte[] { (byte)rawAfter, 0 }, img.Read(0x1000, 2));
        }
    }
}
