using System.Collections.Generic;
using System.Linq;
using welsaLix.Database;

namespace welsaLix.ViewModels
{
    /// <summary>
    /// The wizard's data from the protocol database: its brands, the control units (methods) of the chosen brand,
    /// and the chosen flash protocol, handed to the database as the user's selection.
    /// </summary>
    public partial class ControlUnitSelectionModel
    {
        private DatabaseModel _DatabaseModel;
        public DatabaseModel DatabaseModel
        {
            get { return _DatabaseModel; }
            set
            {
                _DatabaseModel = value;
                OnPropertyChanged("DatabaseModel");
                OnPropertyChanged("Brands");
            }
        }

        /// <summary>
        /// Gets the brands of the database, in alphabetical order
        /// </summary>
        public List<string> Brands
        {
            get
            {
                if (DatabaseModel == null)
                {
                    return new List<string>();
                }
                return DatabaseModel.Methods.Select(m => m.VehicleBrand).Distinct().OrderBy(b => b).ToList();
            }
        }

        private string _SelectedBrand;
        public string SelectedBrand
        {
            get { return _SelectedBrand; }
            set
            {
                _SelectedBrand = value;
                SelectedUnit = null;
                ControlUnits = ControlUnitsOf(value);
                OnPropertyChanged("SelectedBrand");
            }
        }

        /// <summary>
        /// The control units of a brand, in the order the view sorts them (ControlUnits): category weight, supplier, name
        /// </summary>
        internal List<Method> ControlUnitsOf(string brand)
        {
            if (DatabaseModel == null)
            {
                return new List<Method>();
            }
            return DatabaseModel.Methods.Where(m => m.VehicleBrand == brand)
                .OrderBy(m => m.ControlUnitCategoryWeight)
                .ThenBy(m => m.ControlUnitSupplier)
                .ThenBy(m => m.ControlUnitName)
                .ToList();
        }

        private Protocol _SelectedFlashMethod;
        /// <summary>
        /// Gets / sets the chosen flash protocol of the selected unit: the database's user selection follows it
        /// </summary>
        public Protocol SelectedFlashMethod
        {
            get { return _SelectedFlashMethod; }
            set
            {
                _SelectedFlashMethod = value;
                if (DatabaseModel != null && SelectedUnit != null && value != null)
                {
                    DatabaseModel.UserSelectedProtocol = new UserSelectedProtocol(SelectedUnit, value);
                }
                OnPropertyChanged("SelectedFlashMethod");
            }
        }
    }
}
