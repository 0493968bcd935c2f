using System;
using System.IO;
using System.Linq;
using welsaLix.Database;
using welsaLix.ViewModels;
using Xunit;

namespace welsaLix.Tests.Dialogs
{
    public class ControlUnitSelectionTests
    {
        private static DatabaseModel Database()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json");
            File.WriteAllText(path, @"[
 { ""VehicleBrand"": ""Audi"", ""ControlUnitSupplier"": ""Bosch"", ""ControlUnitName"": ""EDC17CP14"", ""ControlUnitCategory"": ""diesel"" },
 { ""VehicleBrand"": ""Audi"", ""ControlUnitSupplier"": ""Siemens"", ""ControlUnitName"": ""Simos8"", ""ControlUnitCategory"": ""petrol"" },
 { ""VehicleBrand"": ""Audi"", ""ControlUnitSupplier"": ""Temic"", ""ControlUnitName"": ""DL501"", ""ControlUnitCategory"": ""gearbox"" },
 { ""VehicleBrand"": ""Audi"", ""ControlUnitSupplier"": ""Bosch"", ""ControlUnitName"": ""ME7.1"", ""ControlUnitCategory"": ""petrol"" },
 { ""VehicleBrand"": ""Audi"", ""ControlUnitSupplier"": ""Bosch"", ""ControlUnitName"": ""MED9.1"", ""ControlUnitCategory"": ""petrol"" },
 { ""VehicleBrand"": ""Audi"", ""ControlUnitSupplier"": ""Conti"", ""ControlUnitName"": ""HCU"", ""ControlUnitCategory"": ""hybrid"" },
 { ""VehicleBrand"": ""BMW"", ""ControlUnitSupplier"": ""Bosch"", ""ControlUnitName"": ""MEVD17"", ""ControlUnitCategory"": ""petrol"" }
]");
            DatabaseModel database = new DatabaseModel { DatabasePath = path };
            try
            {
                database.ImportDatabase();
            }
            finally
            {
                File.Delete(path);
            }
            return database;
        }

        // Engines first (petrol, diesel), then gearboxes, then the rest; within a category by supplier, then name.
        [Fact]
        public void BrandListsItsControlUnitsSortedAsTheViewSortsThem()
        {
            ControlUnitSelectionModel model = new ControlUnitSelectionModel { DatabaseModel = Database() };

            Assert.Equal(new[] { "Audi", "BMW" }, model.Brands);
            Assert.Equal(new[] { "Bosch ME7.1", "Bosch MED9.1", "Siemens Simos8", "Bosch EDC17CP14", "Temic DL501", "Conti HCU" },
                model.ControlUnitsOf("Audi").Select(m => m.ControlUnit));
        }

        // The last step: the chosen flash protocol becomes the database's user selection, with the unit's password and diagnostic protocols.
        [Fact]
        public void ChosenFlashProtocolBecomesTheUserSelection()
        {
            DatabaseModel database = new DatabaseModel();
            database.ImportDatabase();
            ControlUnitSelectionModel model = new ControlUnitSelectionModel { DatabaseModel = database };

            model.SelectedBrand = "Volkswagen";
            model.SelectedUnit = model.ControlUnitsOf("Volkswagen").Single(m => m.ControlUnitName == "EDC17C46");
            model.SelectedFlashMethod = model.FlashMethods.Single(p => p.Name == "EDC17_BOOT");

            UserSelectedProtocol selection = database.UserSelectedProtocol;
            Assert.Equal("Volkswagen", selection.Brand.LongName);
            Assert.Equal("EDC17C46", selection.ControlUnit.Name);
            Assert.Equal("BOOT", selection.FlashProtocol.SecondaryArgument);
            Assert.Equal("UDS_PASSWORD", selection.PasswordProtocol.Name);
            Assert.Equal("UDS_DIAG", selection.DiagProtocol.Name);
            Assert.True(model.HaveDynoMode);
        }
    }
}
