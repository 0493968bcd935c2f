using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml.Linq;
using welsaLix.Database;
using welsaLix.ViewModels;
using welsaLix.Worker;
using Xunit;

namespace welsaLix.Tests.Start
{
    public class StartTests
    {
        private static string Here([CallerFilePath] string path = null) => Path.GetDirectoryName(path);

        // The start-up loop calls ImportDatabase every 200 ms: the shipped database is read once and Ready comes once.
        [Fact]
        public void DatabaseImportReadsTheShippedDatabaseOnceAndRaisesReadyOnce()
        {
            var database = new DatabaseModel();
            int ready = 0;
            database.Ready += (s, e) => ready++;

            for (int i = 0; i < 3; i++)
            {
                database.ImportDatabase();
            }

            Assert.Equal(1, ready);
            Assert.Contains(database.Methods, m => m.ControlUnit == "Bosch EDC17C46" && m.Protocols.Any(p => p.IsFlashProtocol));
        }

        // A read that fails (no file yet) throws, raises nothing and is tried again on the next call.
        [Fact]
        public void FailedImportIsRetried()
        {
            var database = new DatabaseModel { DatabasePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json") };
            int ready = 0;
            database.Ready += (s, e) => ready++;

            Assert.ThrowsAny<IOException>(() => database.ImportDatabase());
            Assert.Equal(0, ready);

            File.WriteAllText(database.DatabasePath, "[ { \"VehicleBrand\": \"Audi\", \"Protocols\": [ { \"Name\": \"P\" } ] } ]");
            try
            {
                database.ImportDatabase();
            }
            finally
            {
                File.Delete(database.DatabasePath);
            }

            Assert.Equal(1, ready);
            Assert.Equal("Audi", database.Methods.Single().VehicleBrand);
        }

        // The beta filters (set by the main window before the import) drop protocols and ways of their level only.
        [Theory]
        [InlineData(false, false, false, "")]
        [InlineData(true, false, false, "EDC17_BOOT")]
        [InlineData(false, true, false, "MED17_BENCH")]
        [InlineData(false, false, true, "DQ200_OBD")]
        public void BetaFiltersDropTheirLevel(bool publicBeta, bool privateBeta, bool dev, string dropped)
        {
            var all = new DatabaseModel();
            all.ImportDatabase();
            var filtered = new DatabaseModel { FilterOutPublicBeta = publicBeta, FilterOutPrivateBeta = privateBeta, FilterOutDev = dev };
            filtered.ImportDatabase();

            IEnumerable<string> Names(DatabaseModel d) => d.Methods.SelectMany(m => m.Protocols).Select(p => p.Name);
            Assert.Equal(Names(all).Where(n => n != dropped), Names(filtered));
            Assert.Equal(dev, !filtered.Methods.Single(m => m.ControlUnitName == "DQ200").HaveObdFlashProtocol);
            Assert.Equal(privateBeta, !filtered.Methods.Single(m => m.ControlUnitName == "MED17.5").HaveBenchFlashProtocol);
        }

        // The operation worker: busy while an operation runs (one at a time), its progress and the end reported.
        [Fact]
        public void OperationWorkerReportsBusyStateAndProgress()
        {
            var worker = new BackgroundProtocolWork();
            worker.Init();
            var busy = new List<bool>();
            worker.PropertyChanged += (s, e) => { if (e.PropertyName == "IsWorkerBusy") lock (busy) busy.Add(worker.IsWorkerBusy); };
            var go = new ManualResetEventSlim();
            var done = new ManualResetEventSlim();
            worker.PropertyChanged += (s, e) => { if (e.PropertyName == "IsWorkerBusy" && !worker.IsWorkerBusy) done.Set(); };

            var step = new ManualResetEventSlim();
            Assert.True(worker.RunOperation(w => { w.ReportProgress(-1, "erasing"); step.Wait(); w.ReportProgress(40, "writing"); go.Wait(); return 3; }));
            Assert.True(worker.IsWorkerBusy);
            Assert.False(worker.RunOperation(w => 0));
            Assert.True(SpinWait.SpinUntil(() => worker.IsOperationProgressIntermediate, 5000));
            step.Set();
            Assert.True(SpinWait.SpinUntil(() => worker.OperationProgressPercentage == 40 && !worker.IsOperationProgressIntermediate, 5000));

            go.Set();
            Assert.True(done.Wait(5000));
            Assert.Equal(new[] { true, false }, busy);
            Assert.Equal(3, worker.LastResult);
        }

        [Fact]
        public void OperationThatThrowsEndsWithAnError()
        {
            var worker = new BackgroundProtocolWork();
            worker.Init();
            var done = new ManualResetEventSlim();
            worker.PropertyChanged += (s, e) => { if (e.PropertyName == "IsWorkerBusy" && !worker.IsWorkerBusy) done.Set(); };

            worker.RunOperation(w => throw new InvalidOperationException("no answer"));

            Assert.True(done.Wait(5000));
            Assert.Equal(-1, worker.LastResult);
            Assert.False(worker.IsWorkerBusy);
        }

        // The App's first page: a log file on the command line opens the Viewer, otherwise the wait for licence and database.
        [Theory]
        [InlineData(true, NavigationModel.PageMode.Viewer)]
        [InlineData(false, NavigationModel.PageMode.ActiveAuthentication)]
        public void FirstPageModeFromTheCommandLine(bool fileGiven, NavigationModel.PageMode expected)
        {
            string log = Path.GetTempFileName();
            var user = new UserModel();
            var navigation = new NavigationModel();
            try
            {
                AppStartup.PrepareUser(user);
                navigation.Mode = AppStartup.FirstPageMode(fileGiven ? new[] { log } : new string[0], user);
            }
            finally
            {
                File.Delete(log);
            }

            Assert.Equal(expected, navigation.Mode);
            Assert.Equal(fileGiven ? log : null, user.SelectedViewerFilePath);
            Assert.Empty(user.Middleware);
            Assert.Equal(fileGiven, navigation.IsLogReviewControlVisible);
        }

        // MainWindow's page selector: its handler sets the page its button's Tag names; while an operation runs it is disabled.
        [Fact]
        public void PageSelectorShowsExactlyTheChosenPageAndIsDisabledWhileAnOperationRuns()
        {
            var window = XDocument.Load(Path.Combine(Here(), "..", "..", "..", "002_welsaLix", "src", "welsaLix", "MainWindow.xaml"));
            var tags = window.Descendants().Where(e => (string)e.Attribute("Click") == "MyPageSelector_Click").Select(e => (string)e.Attribute("Tag")).ToList();
            Assert.Equal(new[] { "Programming", "Logger", "Emulator", "Viewer" }, tags);
            var navigation = new NavigationModel();
            foreach (string tag in tags)
            {
                navigation.Mode = (NavigationModel.PageMode)Enum.Parse(typeof(NavigationModel.PageMode), tag);
                Assert.Equal(new[] { tag == "Programming", tag == "Logger", tag == "Emulator", tag == "Viewer" },
                    new[] { navigation.IsTextBoxVisible, navigation.IsLoggerControlVisible, navigation.IsEmulatorControlVisible, navigation.IsLogReviewControlVisible });
                Assert.True(navigation.IsMainControlEnabled);
            }

            navigation.Mode = NavigationModel.PageMode.ActiveProgramming;      // BFViewModel's page while the operation worker is busy
            Assert.False(navigation.IsMainControlEnabled);
        }
    }
}
