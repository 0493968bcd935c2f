using welsaLix.Database;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace welsaLix.ViewModels
{
    /// <summary>
    /// ViewModel class for the control unit selection window.
    /// </summary>
    public partial class ControlUnitSelectionModel: INotifyPropertyChanged
    {
        #region PropertyChanged Event
        //- Events ---------------------------------------------------------------------

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raises the PropertyChanged event</summary>
        /// <param name="name">the name of the changed property</param>
        protected void OnPropertyChanged(String name)
        {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a NullReferenceException.
            PropertyChangedEventHandler pc = PropertyChanged;

            if (pc != null)
            {
                pc(this, new PropertyChangedEventArgs(name));
            }
        }
        #endregion // PropertyChanged Event

        // Selected operation index for user control interface (from 0 to 2).
        private int _OperationIndex;
        public int OperationIndex 
        { 
            get 
            {
                return _OperationIndex; 
            }
            set
            {
                // The field is stored before ManageOperationIndex runs, and that method throws for
                // any value outside 0 to 2. No change notification is raised for OperationIndex
                // itself, only for the navigation properties it drives.
                _OperationIndex = value;

                // Handle the user operation
                ManageOperationIndex();
            }
        }

        /// <summary>
        /// Gets / sets the selected unit
        /// </summary>
        private Method _SelectedUnit;
        public Method SelectedUnit 
        {
            get 
            {
                return _SelectedUnit;
            }

            set 
            {
                _SelectedUnit = value;

                // Notify the changes
                OnPropertyChanged("SelectedUnit");
                // None of the derived properties below have backing fields, so this list is the
                // only way bindings learn they changed. A new property derived from SelectedUnit
                // must have its name added here.
                OnPropertyChanged("Title");

                OnPropertyChanged("FlashMethods");

                OnPropertyChanged("HaveObdFlashProtocol");
                OnPropertyChanged("ObdFlashProtocolBetaLevel");
                OnPropertyChanged("ObdFlashProtocolBetaText");
                OnPropertyChanged("ObdFlashProtocolHaveBeta");

                OnPropertyChanged("HaveBenchFlashProtocol");
                OnPropertyChanged("BenchFlashProtocolBetaLevel");
                OnPropertyChanged("BenchFlashProtocolBetaText");
                OnPropertyChanged("BenchFlashProtocolHaveBeta");

                OnPropertyChanged("HaveBootFlashProtocol");
                OnPropertyChanged("BootFlashProtocolBetaLevel");
                OnPropertyChanged("BootFlashProtocolBetaText");
                OnPropertyChanged("BootFlashProtocolHaveBeta");

                OnPropertyChanged("SelectedDiagMethod");
                OnPropertyChanged("HaveOemDiagnostic");
                OnPropertyChanged("HaveDynoMode");

                OnPropertyChanged("SelectedDatalogMethod");
                OnPropertyChanged("HaveOemDatalog");
            }
        }

        /// <summary>
        /// Gets the availability of the OBD flash protocol for the selected control unit
        /// </summary>
        public bool HaveObdFlashProtocol
        {
            // Reports false when no unit is selected.
            get { return SelectedUnit != null ? SelectedUnit.HaveObdFlashProtocol : false; }
        }

        /// <summary>
        /// Gets the level of BETA version for the OBD flash protocol of the selected control unit
        /// </summary>
        public int ObdFlashProtocolBetaLevel
        {
            // -1 stands for "no unit selected". It keeps ObdFlashProtocolHaveBeta false and the
            // text empty.
            get { return SelectedUnit != null ? SelectedUnit.ObdFlashProtocolBetaLevel : -1; }
        }

        /// <summary>
        /// Gets the BETA version text for the OBD flash protocol of the selected control unit
        /// </summary>
        public string ObdFlashProtocolBetaText
        {
            get
            { 
                // Levels 1 to 4 map to labels. Any other value, including -1 and 0, yields an
                // empty string.
                switch (ObdFlashProtocolBetaLevel)
                {
                    case 1:
                        return "NEW";
                    case 2:
                        return "BETA";
                    case 3:
                        return "BETA+";
                    case 4:
                        return "DEV";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the availability of the BETA version for the OBD flash protocol of the selected control unit
        /// </summary>
        public bool ObdFlashProtocolHaveBeta
        {
            // Any positive level counts as beta, including values above 4 whose text is empty.
            get { return ObdFlashProtocolBetaLevel > 0 ? true : false; }
        }

        /// <summary>
        /// Gets the availability of the Private BETA version for the OBD flash protocol of the selected control unit
        /// </summary>
        public bool ObdFlashProtocolHavePrivateBeta
        {
            // Only level 2 counts as a private beta. Levels 1, 3 and 4 still report a beta without
            // being private.
            get { return ObdFlashProtocolBetaLevel == 2 ? true : false; }
        }

        /// <summary>
        /// Gets the availability of the bench flash protocol for the selected control unit
        /// </summary>
        public bool HaveBenchFlashProtocol
        {
            get { return SelectedUnit != null ? SelectedUnit.HaveBenchFlashProtocol : false; }
        }

        /// <summary>
        /// Gets the level of BETA version for the bench flash protocol of the selected control unit
        /// </summary>
        public int BenchFlashProtocolBetaLevel
        {
            // Uses the same -1 default as ObdFlashProtocolBetaLevel when no unit is selected.
            get { return SelectedUnit != null ? SelectedUnit.BenchFlashProtocolBetaLevel : -1; }
        }

        /// <summary>
        /// Gets the BETA version text for the bench flash protocol of the selected control unit
        /// </summary>
        public string BenchFlashProtocolBetaText
        {
            get
            {
                // Same level-to-text mapping as ObdFlashProtocolBetaText.
                switch (BenchFlashProtocolBetaLevel)
                {
                    case 1:
                        return "NEW";
                    case 2:
                        return "BETA";
                    case 3:
                        return "BETA+";
                    case 4:
                        return "DEV";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the availability of the BETA version for the bench flash protocol of the selected control unit
        /// </summary>
        public bool BenchFlashProtocolHaveBeta
        {
            get { return BenchFlashProtocolBetaLevel > 0 ? true : false; }
        }

        /// <summary>
        /// Gets the availability of the Private BETA version for the bench flash protocol of the selected control unit
        /// </summary>
        public bool BenchFlashProtocolHavePrivateBeta
        {
            get { return BenchFlashProtocolBetaLevel == 2 ? true : false; }
        }

        /// <summary>
        /// Gets the availability of the boot flash protocol for the selected control unit
        /// </summary>
        public bool HaveBootFlashProtocol
        {
            get { return SelectedUnit != null ? SelectedUnit.HaveBootFlashProtocol : false; }
        }

        /// <summary>
        /// Gets the level of BETA version for the boot flash protocol of the selected control unit
        /// </summary>
        public int BootFlashProtocolBetaLevel
        {
            // Uses the same -1 default as ObdFlashProtocolBetaLevel when no unit is selected.
            get { return SelectedUnit != null ? SelectedUnit.BootFlashProtocolBetaLevel : -1; }
        }

        /// <summary>
        /// Gets the BETA version text for the boot flash protocol of the selected control unit
        /// </summary>
        public string BootFlashProtocolBetaText
        {
            get
            {
                // Same level-to-text mapping as ObdFlashProtocolBetaText.
                switch (BootFlashProtocolBetaLevel)
                {
                    case 1:
                        return "NEW";
                    case 2:
                        return "BETA";
                    case 3:
                        return "BETA+";
                    case 4:
                        return "DEV";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the availability of the BETA version for the boot flash protocol of the selected control unit
        /// </summary>
        public bool BootFlashProtocolHaveBeta
        {
            get { return BootFlashProtocolBetaLevel > 0 ? true : false; }
        }

        /// <summary>
        /// Gets the availability of the Private BETA version for the boot flash protocol of the selected control unit
        /// </summary>
        public bool BootFlashProtocolHavePrivateBeta
        {
            get { return BootFlashProtocolBetaLevel == 2 ? true : false; }
        }

        /// <summary>
        /// Gets the availability of the OEM datalog protocol for the selected control unit
        /// </summary>
        public bool HaveOemDatalog
        {
            // This derives from SelectedDatalogMethod and so from SelectedUnit, which is why the
            // SelectedUnit setter notifies it.
            get { return SelectedDatalogMethod != null && SelectedDatalogMethod.IsOemDataloggingProtocol; }
        }

        /// <summary>
        /// Gets the availability of the OEM diagnostic protocol for the selected control unit
        /// </summary>
        public bool HaveOemDiagnostic
        {
            get { return SelectedDiagMethod != null && SelectedDiagMethod.IsOemDiagProtocol; }
        }

        /// <summary>
        /// Gets the availability of the Dyno mode protocol for the selected control unit
        /// </summary>
        public bool HaveDynoMode
        {
            // Only the first diagnostic protocol is checked, so a dyno-capable protocol later in
            // the list is not considered.
            get { return SelectedDiagMethod != null && SelectedDiagMethod.IsDynoModeSupported; }
        }

        private bool _IsObdProtocolSelected;
        public bool IsObdProtocolSelected
        {
            get { return _IsObdProtocolSelected; }
            set
            {
                // The notification is raised even when the value is unchanged.
                _IsObdProtocolSelected = value;

                // Notify the changes
                OnPropertyChanged("IsObdProtocolSelected");
            }
        }

        private bool _IsBenchProtocolSelected;
        public bool IsBenchProtocolSelected
        {
            get { return _IsBenchProtocolSelected; }
            set
            {
                _IsBenchProtocolSelected = value;

                // Notify the changes
                OnPropertyChanged("IsBenchProtocolSelected");
            }
        }

        private bool _IsBootProtocolSelected;
        public bool IsBootProtocolSelected
        {
            get { return _IsBootProtocolSelected; }
            set
            {
                _IsBootProtocolSelected = value;

                // Notify the changes
                OnPropertyChanged("IsBootProtocolSelected");
            }
        }

        public string Title
        {
            get
            {
                // The resource is looked up even when a unit is selected, so a missing key throws
                // in either case.
                string title = Application.Current.FindResource("TitleControlUnitSelection").ToString();

                if (SelectedUnit != null)
                {
                    // With a unit selected, the localized title is replaced. For example, brand
                    // "A" and unit "B" give "A > B".
                    return SelectedUnit.VehicleBrand + " > " + SelectedUnit.ControlUnit;
                }

                return title;
            }
        }

        private List<Method> _ControlUnits;
        public List<Method> ControlUnits 
        {
            get 
            {
                if(_ControlUnits != null)
                {
                    // Fill the Collection view and set the grouping and sorting property
                    CollectionView collectionView = (CollectionView)CollectionViewSource.GetDefaultView(_ControlUnits);
                    // The default view is shared by every binding to the same list instance, so
                    // this grouping and sorting applies to all of them.
                    PropertyGroupDescription groupDescription = new PropertyGroupDescription("ControlUnitCategory");

                    // This getter runs on every read, and clearing first stops the descriptions
                    // from piling up across repeated reads.
                    collectionView.SortDescriptions.Clear();
                    // Units are ordered by category weight, then supplier, then name.
                    collectionView.SortDescriptions.Add(new SortDescription("ControlUnitCategoryWeight", ListSortDirection.Ascending));
                    collectionView.SortDescriptions.Add(new SortDescription("ControlUnitSupplier", ListSortDirection.Ascending));
                    collectionView.SortDescriptions.Add(new SortDescription("ControlUnitName", ListSortDirection.Ascending));
                    collectionView.SortDescriptions.Add(new SortDescription("SortDescriptions", ListSortDirection.Ascending));

                    collectionView.GroupDescriptions.Clear();
                    collectionView.GroupDescriptions.Add(groupDescription);
                }

                return _ControlUnits; 
            }
            set 
            {
                _ControlUnits = value;
                // The view is configured on the next read of the getter, which bindings perform in
                // response to this notification.
                OnPropertyChanged("ControlUnits");
            }
        }

        /// <summary>
        /// Gets the list of available flash protocols for the selected control unit
        /// </summary>
        public List<Protocol> FlashMethods
        {
            get
            {
                if (SelectedUnit != null)
                {
                    // A new list is built on every read, so changes to it do not reach
                    // SelectedUnit.Protocols.
                    return new List<Protocol>(SelectedUnit.Protocols.Where(e => e.IsFlashProtocol)).ToList<Protocol>();
                }

                // This returns an empty list, never null, so bindings always have something to
                // enumerate.
                return new List<Protocol>();
            }
        }

        /// <summary>
        /// Gets the selected diagnostic method for the selected control unit
        /// </summary>
        public Protocol SelectedDiagMethod
        {
            get
            {
                if (SelectedUnit != null)
                {
                    // Only the first diagnostic protocol is used, and the result is null when the
                    // unit has none.
                    return SelectedUnit.Protocols.Where(e => e.IsDiagnosticProtocol).FirstOrDefault();
                }

                return null;
            }
        }

        /// <summary>
        /// Gets the selected datalog method for the selected control unit
        /// </summary>
        public Protocol SelectedDatalogMethod
        {
            get
            {
                if (SelectedUnit != null)
                {
                    // Only the first datalogging protocol is used, and the result is null when the
                    // unit has none.
                    return SelectedUnit.Protocols.Where(e => e.IsDataloggingProtocol).FirstOrDefault();
                }

                return null;
            }
        }

        #region Navigation

        /// <summary>
        /// Update the user interface depending on the current operation (the current step of the dialog window).
        /// </summary>
        private void ManageOperationIndex()
        {
            // Every step sets all nine navigation values, so the resulting state does not depend
            // on which step came before.
            switch(_OperationIndex)
            {
                case 0:
                    // Brand selection
                    HavePreviousOperation = false;
                    HaveNextOperation = true;
                    HaveFinalOperation = false;

                    HaveBrandVisible = true;
                    HaveControlUnitVisible = false;
                    HaveProtocolsVisible = false;

                    // The blue ellipse takes the position of the current step, and the two black
                    // ellipses fill the remaining positions in ascending order. For example, at
                    // step 1 the first black is at 0, blue at 1 and the second black at 2.
                    EllipseBlueIconIndex = 0;
                    EllipseBlackFirstIconIndex = 1;
                    EllipseBlackSecondIconIndex = 2;

                    break;

                case 1:
                    // Control unit selection
                    HavePreviousOperation = true;
                    HaveNextOperation = true;
                    HaveFinalOperation = false;

                    HaveBrandVisible = false;
                    HaveControlUnitVisible = true;
                    HaveProtocolsVisible = false;

                    EllipseBlackFirstIconIndex = 0;
                    EllipseBlueIconIndex = 1;
                    EllipseBlackSecondIconIndex = 2;

                    break;

                case 2:
                    // Protocol selection
                    HavePreviousOperation = true;
                    HaveNextOperation = false;
                    HaveFinalOperation = true;

                    HaveBrandVisible = false;
                    HaveControlUnitVisible = false;
                    HaveProtocolsVisible = true;

                    EllipseBlackFirstIconIndex = 0;
                    EllipseBlackSecondIconIndex = 1;
                    EllipseBlueIconIndex = 2;
                    
                    break;

                default:
                    // Nothing below runs in this case, so no notifications are raised for an
                    // out-of-range index.
                    throw new Exception("Unexpected operation index.");
            }

            // Update the user interface
            OnPropertyChanged("HavePreviousOperation");
            OnPropertyChanged("HaveNextOperation");
            OnPropertyChanged("HaveFinalOperation");

            OnPropertyChanged("HaveBrandVisible");
            OnPropertyChanged("HaveControlUnitVisible");
            OnPropertyChanged("HaveProtocolsVisible");

            OnPropertyChanged("EllipseBlueIconIndex");
            OnPropertyChanged("EllipseBlackFirstIconIndex");
            OnPropertyChanged("EllipseBlackSecondIconIndex");
        }

        /// <summary>
        /// Only ManageOperationIndex writes these values, and it raises the notifications for them.
        /// </summary>
        private bool _HavePreviousOperation = false;
        public bool HavePreviousOperation
        {
            get { return _HavePreviousOperation; }
            private set { _HavePreviousOperation = value; }
        }

        private bool _HaveNextOperation = false;
        public bool HaveNextOperation
        {
            get { return _HaveNextOperation; }
            private set { _HaveNextOperation = value; }
        }

        private bool _HaveFinalOperation = false;
        public bool HaveFinalOperation
        {
            get { return _HaveFinalOperation; }
            private set { _HaveFinalOperation = value; }
        }

        /// <summary>
        /// All visibility flags stay false until OperationIndex is assigned. The field defaults to
        /// 0, but ManageOperationIndex only runs from the setter.
        /// </summary>
        private bool _HaveBrandVisible;
        public bool HaveBrandVisible
        {
            get { return _HaveBrandVisible; }
            private set { _HaveBrandVisible = value; }
        }

        private bool _HaveControlUnitVisible = false;
        public bool HaveControlUnitVisible
        {
            get { return _HaveControlUnitVisible; }
            private set { _HaveControlUnitVisible = value; }
        }

        private bool _HaveProtocolsVisible = false;
        public bool HaveProtocolsVisible
        {
            get { return _HaveProtocolsVisible; }
            private set { _HaveProtocolsVisible = value; }
        }

        private int _EllipseBlueIconIndex = 0;
        public int EllipseBlueIconIndex
        {
            get { return _EllipseBlueIconIndex; }
            private set { _EllipseBlueIconIndex = value; }
        }

        private int _EllipseBlackFirstIconIndex;
        public int EllipseBlackFirstIconIndex
        {
            get { return _EllipseBlackFirstIconIndex; }
            private set { _EllipseBlackFirstIconIndex = value; }
        }

        private int _EllipseBlackSecondIconIndex;
        public int EllipseBlackSecondIconIndex
        {
            get { return _EllipseBlackSecondIconIndex; }
            private set { _EllipseBlackSecondIconIndex = value; }
        }

        #endregion // Navigation

    } // class
}
