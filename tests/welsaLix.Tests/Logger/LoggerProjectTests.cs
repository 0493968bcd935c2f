using System;
using System.IO;
using System.Linq;
using welsaLix.Common;
using welsaLix.Logger;
using Xunit;

namespace welsaLix.Tests.Logger
{
    // Files dropped on the logger (LoggerProject.Open(files, …), what AppState.LoadLoggerFiles opens) and projects saved and reopened.
    public class LoggerProjectTests : IDisposable
    {
        private const string A2l = @"ASAP2_VERSION 1 71
/begin PROJECT P """" /begin MODULE M """"
    /begin IF_DATA WELSALIX /begin WELSALIX_LOG_BY_IDENTIFIER Baudrate 500000 TxId 0x7E0 RxId 0x7E8 DIDSize 2 /end WELSALIX_LOG_BY_IDENTIFIER /end IF_DATA
    /begin MEASUREMENT Speed """" UWORD NO_COMPU_METHOD 1 100 0 65535 ECU_ADDRESS 0x2000
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF403 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
    /begin MEASUREMENT Gear """" UBYTE NO_COMPU_METHOD 1 100 0 8 ECU_ADDRESS 0x1002
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF402 /end WELSALIX_BF_BLOB /end IF_DATA
    /end MEASUREMENT
/end MODULE /end PROJECT";

        private readonly string dir = Directory.CreateTempSubdirectory("logger").FullName;

        public void Dispose() => Directory.Delete(dir, true);

        private string File(string name, string text)
        {
            string path = Path.Combine(dir, name);
            System.IO.File.WriteAllText(path, text);
            return path;
        }

        private static LoggerProject Drop(params string[] files)
        {
            var project = LoggerProject.Open(files, out string message);
            Assert.Null(message);
            return project;
        }

        // A new project on the .a2l, given a group with a gauge and an alarm, saved.
        private string SavedProject(string a2l)
        {
            var project = Drop(a2l);
            var group = new ProjectStore.MGroup { Label = "Engine" };
            var gauge = new ProjectStore.MGauge(GaugeType.Text, project.A2L.Project.MeasDict["Gear"], 0, 120) { Label = "gear", DecimalCount = 0 };
            gauge.Alarms.Add(new ProjectStore.AlarmCondition { Operator = AlarmOperator.Greater, Operand = 6, Severity = AlarmSeverity.High });
            group.Gauges.Add(gauge);
            project.Store.Sheets[0].Groups.Add(group);
            project.Store.Sheets.Add(new ProjectStore.MSheet { Name = "Empty", AddGroups = false });
            project.Save();
            return project.FileName;
        }

        [Fact]
        public void DroppedA2lThenSavedProject_GiveMeasurementsSheetsAndGroups()
        {
            string a2l = File("ecu.a2l", A2l);
            var created = Drop(a2l);
            Assert.Null(created.FileName);
            Assert.Equal(new[] { "Gear", "Speed" }, created.A2L.Project.MeasDict.Keys.OrderBy(k => k));
            Assert.Single(created.Store.Sheets);
            Assert.True(created.A2L.OnlineCtrl.RequiresConnection);

            string saved = SavedProject(a2l);
            Assert.Equal(Path.Combine(dir, "ecu" + LoggerProject.Extension), saved);

            var reopened = Drop(saved);
            Assert.Equal(saved, reopened.FileName);
            Assert.Equal(a2l, reopened.Store.A2LFile);
            Assert.Equal(new[] { "Sheet 1", "Empty" }, reopened.Store.Sheets.Select(s => s.Name));
            Assert.Equal("Engine", reopened.Store.Sheets[0].Groups.Single().Label);
            Assert.False(reopened.Store.Sheets[1].AddGroups);
            var gauge = reopened.Store.Sheets[0].Groups[0].Gauges.Single();
            Assert.Equal(("Gear", 0, "gear", 0, 120), (gauge.A2LRef, gauge.Index, gauge.Label, gauge.DecimalCount, gauge.MaxWidth));
            var alarm = gauge.Alarms.Single();
            Assert.Equal((AlarmOperator.Greater, 6.0, AlarmSeverity.High), (alarm.Operator, alarm.Operand, alarm.Severity));
            Assert.Same(alarm, gauge.IsAlarmHit(7));
            // the gauged element is the one to log
            Assert.Equal("Gear", reopened.A2L.MeasureDict.Single().Measurement.Name);
        }

        [Fact]
        public void ProjectDroppedWithA2l_UsesThatA2lOrFindsTheMovedOneNextToIt()
        {
            string saved = SavedProject(File("ecu.a2l", A2l));
            Directory.CreateDirectory(Path.Combine(dir, "other"));
            string other = File(Path.Combine("other", "new.a2l"), A2l);
            Assert.Equal(other, Drop(saved, other).Store.A2LFile);

            // project and .a2l moved together to another folder
            string moved = Directory.CreateDirectory(Path.Combine(dir, "moved")).FullName;
            System.IO.File.Move(saved, Path.Combine(moved, "p.blp"));
            System.IO.File.Move(Path.Combine(dir, "ecu.a2l"), Path.Combine(moved, "ecu.a2l"));
            var reopened = Drop(Path.Combine(moved, "p.blp"));
            Assert.Equal(Path.Combine(moved, "ecu.a2l"), reopened.Store.A2LFile);
            Assert.Single(reopened.A2L.MeasureDict);
        }

        [Theory]
        [InlineData("notes.txt", "some text")]
        [InlineData("other.xml", "<Settings><A/></Settings>")]
        [InlineData("broken.blp", "<LoggerProject")]
        [InlineData("missing.a2l", null)]
        public void UnknownFile_IsRefused(string name, string text)
        {
            string path = text == null ? Path.Combine(dir, name) : File(name, text);
            Assert.Equal(LoggerProject.FileKind.Unknown, LoggerProject.GetFileKind(path));
            Assert.Null(LoggerProject.Open(new[] { path }, out string message));
            Assert.Contains(path, message);

            // dropped with an .a2l: that one opens, the other is still told
            var project = LoggerProject.Open(new[] { path, File("ecu.a2l", A2l) }, out message);
            Assert.NotNull(project);
            Assert.Contains(path, message);
        }

        [Fact]
        public void ProjectWithoutItsA2l_IsToldNotOpened()
        {
            string saved = SavedProject(File("ecu.a2l", A2l));
            System.IO.File.Delete(Path.Combine(dir, "ecu.a2l"));
            Assert.Null(LoggerProject.Open(new[] { saved }, out string message));
            Assert.Contains(saved, message);
        }
    }
}
