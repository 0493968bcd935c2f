using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using welsaLix.Emulator;
using welsaLix.Emulator.Properties;
using Xunit;

namespace welsaLix.Tests.Emulator
{
    /// <summary>The emulator's value editors over emu.a2l and the image emu.bin (0x4000..0x403F).</summary>
    public class EmulatorTests
    {
        private static string Here([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        private const uint Base = 0x4000;

        /// <summary>A fresh project with work and reference images loaded from emu.bin.</summary>
        private static EmulatorMemoryData Load(out A2LPROJECT project)
        {
            project = A2LParser.Load(Path.Combine(Here(), "emu.a2l"));
            var file = Path.Combine(Here(), "emu.bin");
            return new EmulatorMemoryData(project, EmulatorMemoryData.LoadImage(project, file), EmulatorMemoryData.LoadImage(project, file));
        }

        private static A2LCHARACTERISTIC Char(A2LPROJECT p, string name) => (A2LCHARACTERISTIC)p.CharDict[name];

        private static byte[] Work(EmulatorMemoryData ecu, uint address, int length) => ecu.Tag.WorkData.Read(address, length);

        [Fact]
        public void ScalarValue_IncrementAndMultiply_WrittenToWorkImage()
        {
            var ecu = Load(out var p);
            int sent = 0;
            ecu.MainCallback += (s, e) => sent++;
            var vm = new ViewModelValue(ecu, Char(p, "Speed_Lim"));
            Assert.Equal((50.0, 0.5), (vm.Value, vm.Increment));   // raw 104 = 2 * 50 + 4; one raw step = 0.5 km/h

            vm.Value += vm.Increment;
            Assert.Equal(new byte[] { 105, 0 }, Work(ecu, Base, 2));
            vm.Value *= 1.5;                                        // 75.75 km/h: raw 155.5 rounds to 156 = 76 km/h
            Assert.Equal(new byte[] { 156, 0 }, Work(ecu, Base, 2));
            Assert.Equal((76.0, "76.00", 2, true), (vm.Value, vm.StrValue, sent, ecu.IsModified));
            Assert.Equal(new byte[] { 104, 0 }, ecu.Tag.RefData.Read(Base, 2));
        }

        [Theory]
        [InlineData(50.0, true, 51.0, 106)]
        [InlineData(99.5, false, 99.5, 203)]    // 100.5 is above the upper limit 100: refused, nothing written
        public void ScalarValue_UnitStepOutsideLimits_Refused(double start, bool accepted, double result, byte raw)
        {
            var ecu = Load(out var p);
            var vm = new ViewModelValue(ecu, Char(p, "Speed_Lim"));
            vm.Value = start;
            Assert.Equal(accepted, vm.OnUnitIncrement());
            Assert.Equal((result, raw), (vm.Value, Work(ecu, Base, 1)[0]));
        }

        [Theory]
        [InlineData("State", 2, "Error", "On", "On", 1)]           // verbal table: the verb's key
        [InlineData("Gain", 10, "100.0", "400.0", "400.0", 20)]      // TAB_NOINTP: the table value's key, not key 0
        public void TableValue_OpensWithoutWriting_AndWritesTheChosenEntry(string name, byte raw, string text, string choice, string shown, byte newRaw)
        {
            var ecu = Load(out var p);
            var address = Char(p, name).Address;
            var vm = new ViewModelTab(ecu, Char(p, name));
            Assert.Equal((text, raw, false), (vm.Text, Work(ecu, address, 1)[0], ecu.IsModified));
            Assert.Contains(vm.Text, vm.Items);

            vm.Text = choice;
            Assert.Equal((newRaw, shown, true), (Work(ecu, address, 1)[0], vm.Text, ecu.IsModified));
        }

        private static ChangedState[,] States(DataGridViewModel vm)
        {
            var t = vm.Table;
            var r = new ChangedState[t.Columns.Count, t.Rows.Count];
            for (int y = 0; y < t.Rows.Count; y++)
                for (int x = 0; x < t.Columns.Count; x++)
                    r[x, y] = ((CellData)t.Rows[y][x]).State;
            return r;
        }

        /// <summary>Function values of Map1 in the work image (UWORD, big endian, rows of 3).</summary>
        private static int[] MapValues(EmulatorMemoryData ecu)
        {
            var b = Work(ecu, 0x4017, 12);
            return Enumerable.Range(0, 6).Select(i => b[2 * i] << 8 | b[2 * i + 1]).ToArray();
        }

        [Fact]
        public void Map_CellEditInterpolationAndRevert_GiveImageAndChangeStates()
        {
            var ecu = Load(out var p);
            var vm = new DataGridViewModel(ecu, Char(p, "Map1"));
            Assert.Equal((3, 2, "200"), (vm.Table.Columns.Count, vm.Table.Rows.Count, ((CellData)vm.Table.Rows[0][1]).Text));

            vm.ModifyCellValues(250, false, CharacteristicValue.modifySetFunc, new List<int[]> { new[] { 1, 0, 0 } });
            Assert.Equal(new[] { 100, 250, 300, 400, 500, 600 }, MapValues(ecu));
            Assert.Equal(ChangedState.Up, States(vm)[1, 0]);

            // X axis 10/20/40: the middle cell of row 1 lies a third of the way from 400 to 600
            vm.InterpolateSelection(new List<int[]> { new[] { 1, 1, 0 } }, false);
            Assert.Equal(new[] { 100, 250, 300, 400, 467, 600 }, MapValues(ecu));
            Assert.Equal(new[,] { { ChangedState.NoChange, ChangedState.NoChange }, { ChangedState.Up, ChangedState.Down }, { ChangedState.NoChange, ChangedState.NoChange } }, States(vm));
            Assert.True(ecu.IsModified);

            Assert.True(vm.RevertCellValues(new List<int[]> { new[] { 1, 0, 0 }, new[] { 1, 1, 0 } }));
            Assert.Equal(ecu.Tag.RefData.Read(0x4010, 19), Work(ecu, 0x4010, 19));
            foreach (ChangedState s in States(vm))
                Assert.Equal(ChangedState.NoChange, s);
            Assert.False(vm.RevertCellValues(new List<int[]> { new[] { 0, 0, 0 } }));
        }

        [Fact]
        public void Map_AxisPointsInterpolatedAndReset_ToReference()
        {
            var ecu = Load(out var p);
            var vm = new DataGridViewModel(ecu, Char(p, "Map1"));
            vm.InterpolateAxis(new[] { 1 }, 0);                     // X 10/20/40: the middle point becomes 25
            Assert.Equal(new byte[] { 10, 25, 40 }, Work(ecu, 0x4012, 3));
            Assert.Equal(ChangedState.Up, vm.GetChangedState(0, 1));

            Assert.True(vm.ResetAxisValues(HeaderType.Column, new[] { 1 }));
            Assert.Equal(new byte[] { 10, 20, 40 }, Work(ecu, 0x4012, 3));
            Assert.False(vm.ResetAxisValues(HeaderType.Column, new[] { 1 }));
        }

        [Fact]
        public void FreshProfile_3DColors_AreTheDefaultGradient()
        {
            // read as ChartCtrl and DlgOptions read them: each int an ARGB colour (ExtensionMethods.ColorFromInt)
            var colors = Settings.Default._3DColors.Select(c => BitConverter.GetBytes(c)).Select(b => (b[0], b[1], b[2], b[3]));
            Assert.Equal(new (byte, byte, byte, byte)[] { (255, 25, 70, 255), (255, 60, 255, 220), (255, 128, 255, 90),
                (255, 220, 255, 40), (255, 255, 170, 30), (255, 255, 40, 20) }, colors);   // ChartCtrl.DefaultColors
        }
    }
}
