using System.Collections.Generic;
using System.Linq;
using bravelia.ASAP2;
using welsaLix.Common;
using Xunit;

namespace welsaLix.Tests.Logging
{
    // (enum values of the program are passed as names: xunit does not list theories whose data holds them)
    public class LoggerModelTests
    {
        private static A2LPROJECT Project(string config) => A2LParser.Parse(@"ASAP2_VERSION 1 71
/begin PROJECT P """" /begin MODULE M """"
    /begin IF_DATA WELSALIX " + config + @" /end IF_DATA
    /begin MEASUREMENT WithDid """" UBYTE NO_COMPU_METHOD 1 100 0 255 ECU_ADDRESS 0x1000
      /begin IF_DATA WELSALIX /begin WELSALIX_BF_BLOB DIDs 0xF401 0x1F402 Preselected 1 /end WELSALIX_BF_BLOB /end IF_DATA
      MATRIX_DIM 2 1 1
    /end MEASUREMENT
    /begin MEASUREMENT NoDid """" UBYTE NO_COMPU_METHOD 1 100 0 255 ECU_ADDRESS 0x1010 /end MEASUREMENT
    /begin MEASUREMENT Other """" UBYTE NO_COMPU_METHOD 1 100 0 255 ECU_ADDRESS 0x1020 /end MEASUREMENT
/end MODULE /end PROJECT");

        [Theory]
        [InlineData("/begin WELSALIX_LOG_BY_IDENTIFIER DIDSize 2 /end WELSALIX_LOG_BY_IDENTIFIER", "CanUDS", "WithDid[0] WithDid[1]")]
        [InlineData("/begin WELSALIX_LOG_BY_IDENTIFIER DIDSize 1 AddressAllowed /end WELSALIX_LOG_BY_IDENTIFIER", "CanUDS", "NoDid WithDid[0] WithDid[1]")]
        [InlineData("/begin WELSALIX_LOG_BY_ADDRESS /end WELSALIX_LOG_BY_ADDRESS", "CanWELSALIX", "NoDid WithDid[0] WithDid[1]")]
        public void SelectionOffersTheElementsTheInterfaceCanLog(string config, string expected, string offered)
        {
            var data = new A2LData(Project(config));
            var progress = new List<double>();

            var list = data.GetMeasurements4Logging(new HashSet<A2LMEASUREMENT> { data.Project.MeasDict["Other"] }, null, out int max,
                (s, e) => progress.Add(e.Value));

            Assert.Equal(expected, data.ActiveIf.Type.ToString());
            Assert.Equal(offered, string.Join(" ", list.Select(m => m.ToString())));
            Assert.Equal(0, max);
            Assert.True(double.IsNaN(progress.Last()));                       // done: the dialog's OK is enabled again
        }

        [Theory]
        [InlineData("Less", 10.0, false)]
        [InlineData("LessOrEqual", 10.0, true)]
        [InlineData("Equal", 10.0, true)]
        [InlineData("NotEqual", 10.0, false)]
        [InlineData("Greater", 5.0, true)]
        [InlineData("GreaterOrEqual", 11.0, false)]
        public void AlarmConditionComparesValueWithOperand(string op, double operand, bool hit)
        {
            Assert.Equal(hit, new ProjectStore.AlarmCondition { Operator = System.Enum.Parse<AlarmOperator>(op), Operand = operand }.IsHit(10.0));
        }

        // (saved and reopened: LoggerProjectTests)
        [Fact]
        public void MostSevereAlarmHitWins_AndNameFilterMatchesByPattern()
        {
            var gauge = new ProjectStore.MGauge();
            gauge.Alarms.Add(new ProjectStore.AlarmCondition { Operator = AlarmOperator.Greater, Operand = 50, Severity = AlarmSeverity.Medium });
            gauge.Alarms.Add(new ProjectStore.AlarmCondition { Operator = AlarmOperator.Greater, Operand = 90, Severity = AlarmSeverity.High });

            Assert.Null(gauge.IsAlarmHit(40));
            Assert.Equal(AlarmSeverity.Medium, gauge.IsAlarmHit(60).Severity);
            Assert.Equal(AlarmSeverity.High, gauge.IsAlarmHit(95).Severity);
            var p = Project("");
            var filter = new ProjectStore.NameFilter { Pattern = "^No" };
            Assert.Equal(new[] { false, true }, new[] { "NoDid", "Other" }.Select(n => filter.IsFiltered(p.MeasDict[n])));
        }
    }
}
