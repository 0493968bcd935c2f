/*
 * Builds the list of jobs a user can pick for one operation on the currently selected protocol,
 * and fills a shared BFProtocolParameters object with the arguments and control unit details that
 * job will run with. The constructor first copies the basic protocol data from the view model,
 * then hands off to one initializer per operation name. Each initializer fills OperationList with
 * SingleOperation entries whose titles and descriptions come from application resources, and then
 * selects the first entry. Selecting an entry, at startup or later from the UI, passes that
 * entry's parameter list on to ProtocolParameters and raises a change notification. A view can
 * bind to OperationList and SelectedOperation, and can read UserSelectionRequired and
 * UserProvidedFilePathRequired to decide what to ask the user.
 */
using welsaLix.Tools;
using welsaLix.Tools.Parameters;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;

namespace welsaLix.ViewModels
{
    /// <summary>
    /// Holds its state in two places: the choices in OperationList, and the run settings in
    /// ProtocolParameters. The SelectedOperation setter is the only code that links them after the
    /// constructor has finished.
    /// </summary>
    internal class OperationSelectionModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Created in the constructor before the null view model check, so it is never null once an
        /// instance exists, even when no operation was set up.
        /// </summary>
        public BFProtocolParameters ProtocolParameters;

        /// <summary>
        /// Backing list for OperationList; each initializer other than InitializeHelp replaces it
        /// with a new list rather than adding to the old one.
        /// </summary>
        private List<SingleOperation> _OperationList;
        /// <summary>
        /// Stays null until something assigns SelectedOperation; the getter uses this null to fall
        /// back to the first list entry.
        /// </summary>
        private SingleOperation _SelectedOperation;
        #region Constructor

        /// <summary>
        /// operation picks the initializer, viewModel supplies the selected protocol, and isSlave
        /// decides whether the flash or the diag protocol arguments are copied first.
        /// </summary>
        public OperationSelectionModel(string operation, object viewModel, bool isSlave)
        {
            // Set before the early return so that a model built without a view model still has an
            // empty, non-null list.
            OperationList = new List<SingleOperation>();

            // Must exist before SetBasicParameters and the initializers run, because they all
            // write into it.
            this.ProtocolParameters = new BFProtocolParameters();

            // A null view model leaves ProtocolParameters at its defaults, skips the operation
            // switch, and so never throws for an unknown operation name.
            if (viewModel == null)
                return;

            // Runs before the switch on purpose: InitializePassword then overwrites the primary
            // and secondary arguments set here with the password protocol's own values.
            this.SetBasicParameters(viewModel, isSlave);

            // Names are matched exactly and are case sensitive; "read" would fall through to the
            // default branch.
            switch (operation)
            {
                case "Identification": this.InitializeIdentification(viewModel); break;
                case "Read": this.InitializeRead(viewModel); break;
                case "Write": this.InitializeWrite(viewModel); break;
                case "Password": this.InitializePassword(viewModel); break;
                case "Help": this.InitializeHelp(viewModel); break;
                case "ReadCodes": this.InitializeReadCodes(viewModel); break;
                case "ClearCodes": this.InitializeClearCodes(viewModel); break;
                case "Adaptation": this.InitializeAdaptation(viewModel); break;
                // All three dyno names go to the same method, which always builds the same three
                // choices and sets OperationName to "DynoModeRead"; the entry for the name passed
                // in is not preselected.
                case "DynoModeRead": this.DynoModeRead(viewModel); break;

                // Like the line above, this builds the full dyno list with the read status entry
                // selected first.
                case "DynoModeOn": this.DynoModeRead(viewModel); break;
                case "DynoModeOff": this.DynoModeRead(viewModel); break;
                // Any other name, including null or an empty string, stops construction with a
                // plain Exception whose message is the given text.
                default: throw new Exception("InvalidOperationException");
            }
        }

        #endregion

        #region INotifyPropertyChangedInterface

        /// <summary>
        /// Raised only by the SelectedOperation setter; assigning a new OperationList raises no
        /// notification.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Notifies bindings that a property changed; name must match the property name exactly for
        /// WPF to refresh it.
        /// </summary>
        protected void RaisePropertyChanged(string name)
        {
            // With no subscribers the event is null, so invoking it without this check would
            // throw.
            if (PropertyChanged == null)
                return;

            PropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Properties

        /// <summary>
        /// Assigning a new list raises no change notification. Bindings see the list that was in
        /// place when they first read it, which is normally the one built during construction.
        /// </summary>
        public List<SingleOperation> OperationList
        {
            get
            {
                return _OperationList;
            }
            set
            {
                _OperationList = value;
            }
        }

        /// <summary>
        /// Setting this pushes the chosen entry's parameter list into ProtocolParameters, so the
        /// job that runs is always built from the last entry assigned here.
        /// </summary>
        public SingleOperation SelectedOperation
        {
            get
            {
                // Before any assignment this returns the first list entry. A caller can therefore
                // read a default choice without having set one.
                return _SelectedOperation == null ? this.OperationList[0] : _SelectedOperation;
            }
            set
            {
                // The field is written before EditParameters is called, so any listener triggered
                // from there already sees the new value.
                _SelectedOperation = value;

                // Reads value.Parameters, so value must not be null. The parameters are applied
                // before the notification below, so bindings reacting to the change see the
                // updated ProtocolParameters.
                this.ProtocolParameters.EditParameters(_SelectedOperation.Parameters);

                this.RaisePropertyChanged("SelectedOperation");
            }
        }

        /// <summary>
        /// Tells the view whether to show a choice. For example, a single-unit Identification
        /// builds one entry, so this is false, while any master-slave protocol or the dyno list
        /// gives two or more entries, so it is true.
        /// </summary>
        public bool UserSelectionRequired
        {
            get
            {
                // Counts whatever list is currently assigned; the list built for Help stays empty,
                // so the result there is false.
                return this.OperationList.Count > 1;
            }
        }

        #endregion

        #region Common methods

        /// <summary>
        /// Forwards the flag stored in ProtocolParameters. Its value depends on what the
        /// initializer set and on what EditParameters did with the selected entry's parameters.
        /// </summary>
        public bool UserProvidedFilePathRequired
        {
            get
            {
                return this.ProtocolParameters.IsUserProvidedFilePathRequired;
            }
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Sets the file path flag to false here, because identifying a unit needs no file from the
        /// user.
        /// </summary>
        private void InitializeIdentification(object viewModel)
        {
            this.ProtocolParameters.OperationName = "Identification";
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;

            // Replaces the empty list created by the constructor so that no earlier entries carry
            // over.
            OperationList = new List<SingleOperation>();

            // A master-slave protocol gets one entry per unit; in every initializer the master
            // entry carries IS_POST_PROCESSOR false and the slave entry carries true.
            if ((viewModel as BFViewModel).DatabaseModel.UserSelectedProtocol.FlashProtocol.IsMasterSlave)
            {
                // The master entry goes first, so it is the one that gets selected by default at
                // the end of this method.
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleIdentifyMaster").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionIdentifyMaster").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("OPERATION_NAME", "Identification"), new BFParameter("IS_POST_PROCESSOR", false) }
                });

                // Same OPERATION_NAME as the master entry; only IS_POST_PROCESSOR tells the two
                // entries apart.
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleIdentifySlave").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionIdentifySlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("OPERATION_NAME", "Identification"), new BFParameter("IS_POST_PROCESSOR", true) }
                });
            }
            else
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleIdentify").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionIdentify").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("OPERATION_NAME", "Identification"), new BFParameter("IS_POST_PROCESSOR", false) }
                });
            }

            // Going through the property setter rather than the field pushes the default entry's
            // parameters into ProtocolParameters straight away.
            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Does not set IsUserProvidedFilePathRequired directly. Every read entry instead carries
        /// IS_USER_PROVIDED_FILE_PATH_REQUIRED true in its parameter list, which reaches
        /// ProtocolParameters when the entry is selected.
        /// </summary>
        private void InitializeRead(object viewModel)
        {
            // Set before the list is built, and so before the selection at the end of this method
            // hands the entry parameters to EditParameters.
            this.ProtocolParameters.OperationName = "Read";

            OperationList = new List<SingleOperation>();

            // Builds two entries for master-slave protocols and one otherwise.
            if ((viewModel as BFViewModel).DatabaseModel.UserSelectedProtocol.FlashProtocol.IsMasterSlave)
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleReadMaster").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionReadMaster").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "Read"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                });

                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleReadSlave").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionReadSlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true), new BFParameter("OPERATION_NAME", "Read"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                });
            }
            else
            {
                // Single-unit read: one entry, so UserSelectionRequired ends up false.
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleRead").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionRead").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "Read"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                });
            }

            // Selects the first read entry, which is the master entry when the protocol is
            // master-slave.
            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Builds the plain write entries first and then adds optional ones according to three
        /// protocol flags, which the code checks in a fixed order: original, coding, then EEPROM.
        /// </summary>
        private void InitializeWrite(object viewModel)
        {
            this.ProtocolParameters.OperationName = "Write";

            OperationList = new List<SingleOperation>();

            // Cast once and reused for the several flag checks below.
            var fViewModel = viewModel as BFViewModel;

            // For master-slave protocols each enabled flag adds a master and slave pair: two
            // entries when no flag is set, and up to eight when all three are set.
            if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.IsMasterSlave)
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleWriteMaster").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionWriteMaster").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "Write"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                });

                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleWriteSlave").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionWriteSlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true), new BFParameter("OPERATION_NAME", "Write"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                });

                // The original entries use OPERATION_NAME "WriteOriginal" and set
                // IS_USER_PROVIDED_FILE_PATH_REQUIRED false, so picking them means no file prompt.
                if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.CanBeFlashedToOriginal)
                {
                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteOriginalMaster").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteOriginalMaster").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "WriteOriginal"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false) }
                    });

                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteOriginalSlave").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteOriginalSlave").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true), new BFParameter("OPERATION_NAME", "WriteOriginal"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false) }
                    });
                }

                // Coding entries also set the file path parameter to false and use OPERATION_NAME
                // "Coding".
                if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.CanBeCoded)
                {
                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteCodingMaster").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteCodingMaster").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "Coding"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false) }
                    });

                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteCodingSlave").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteCodingSlave").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true), new BFParameter("OPERATION_NAME", "Coding"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false) }
                    });
                }

                // The EEPROM entries use OPERATION_NAME "WriteEeprom" and, like the plain write
                // entries, require a file from the user.
                if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.IsEepromFlashable)
                {
                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteEepromMaster").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteEepromMaster").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "WriteEeprom"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                    });

                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteEepromSlave").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteEepromSlave").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true), new BFParameter("OPERATION_NAME", "WriteEeprom"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                    });
                }
            }
            else
            {
                // For a single unit, the plain write entry always comes first and the flags below
                // add one entry each. That gives between one and four entries; for example, a
                // protocol with only CanBeCoded set gets two.
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleWrite").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionWrite").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "Write"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                });

                // Same flag as the master-slave branch, but it adds a single entry instead of a
                // pair.
                if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.CanBeFlashedToOriginal)
                {
                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteOriginal").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteOriginal").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "WriteOriginal"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false) }
                    });
                }

                if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.CanBeCoded)
                {
                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteCoding").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteCoding").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "Coding"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false) }
                    });
                }

                if (fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.IsEepromFlashable)
                {
                    OperationList.Add(new SingleOperation()
                    {
                        Title = Application.Current.FindResource("JobTitleWriteEeprom").ToString(),
                        Description = Application.Current.FindResource("JobDescriptionWriteEeprom").ToString(),
                        Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false), new BFParameter("OPERATION_NAME", "WriteEeprom"), new BFParameter("IS_USER_PROVIDED_FILE_PATH_REQUIRED", true) }
                    });
                }
            }

            // The plain write entry is selected by default, so until the user picks something
            // else, the run uses OPERATION_NAME "Write" with a file required.
            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Unlike the other initializers, this one takes its arguments from the password protocol
        /// instead of the flash or diag protocol.
        /// </summary>
        private void InitializePassword(object viewModel)
        {
            this.ProtocolParameters.OperationName = "Password";

            OperationList = new List<SingleOperation>();

            // Set before the list is built, and so before the selection at the end of this method
            // passes the entry's parameters on.
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;

            var fViewModel = viewModel as BFViewModel;

            // Overwrites the primary argument that SetBasicParameters copied from the flash or
            // diag protocol; with isSlave true, the checksum marker set there is replaced as well.
            this.ProtocolParameters.PrimaryArgument = fViewModel.DatabaseModel.UserSelectedProtocol.PasswordProtocol.PrimaryArgument;
            this.ProtocolParameters.SecondaryArgument = fViewModel.DatabaseModel.UserSelectedProtocol.PasswordProtocol.SecondaryArgument;

            // The only entry carries just IS_POST_PROCESSOR false and no OPERATION_NAME, so the
            // operation name comes only from the assignment above.
            OperationList.Add(new SingleOperation()
            {
                Title = Application.Current.FindResource("JobTitlePassword").ToString(),
                Description = Application.Current.FindResource("JobDescriptionPassword").ToString(),
                Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
            });

            // With one entry there is nothing to choose, and UserSelectionRequired is false.
            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Sets only the operation name and the file flag. OperationList stays empty and nothing is
        /// selected, so callers must not read SelectedOperation for this operation.
        /// </summary>
        private void InitializeHelp(object viewModel)
        {
            this.ProtocolParameters.OperationName = "Help";
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;
        }

        /// <summary>
        /// Builds the trouble code read entries; these carry only IS_POST_PROCESSOR, and the
        /// operation name comes from ProtocolParameters.
        /// </summary>
        private void InitializeReadCodes(object viewModel)
        {
            this.ProtocolParameters.OperationName = "ReadCodes";
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;

            OperationList = new List<SingleOperation>();

            // Master-slave protocols get a master and slave pair, in that order; other protocols
            // get one entry.
            if ((viewModel as BFViewModel).DatabaseModel.UserSelectedProtocol.FlashProtocol.IsMasterSlave)
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleReadTroubleCodesMaster").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionReadTroubleCodesMaster").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
                });

                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleReadTroubleCodesSlave").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionReadTroubleCodesSlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true) }
                });
            }
            else
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleReadTroubleCodes").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionReadTroubleCodes").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
                });
            }

            // Selects the master entry, or the only entry, by default.
            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Builds the list the same way as InitializeReadCodes, only with the clear trouble code
        /// resources and operation name.
        /// </summary>
        private void InitializeClearCodes(object viewModel)
        {
            this.ProtocolParameters.OperationName = "ClearCodes";
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;

            OperationList = new List<SingleOperation>();

            // The master entry is added first, then the slave entry, each with only the
            // IS_POST_PROCESSOR parameter.
            if ((viewModel as BFViewModel).DatabaseModel.UserSelectedProtocol.FlashProtocol.IsMasterSlave)
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleClearTroubleCodesMaster").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionClearTroubleCodesMaster").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
                });

                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleClearTroubleCodesSlave").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionClearTroubleCodesSlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true) }
                });
            }
            else
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleClearTroubleCodes").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionClearTroubleCodes").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
                });
            }

            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Uses the same master-slave layout as the trouble code initializers, with OperationName
        /// "Adaptation" and no file path.
        /// </summary>
        private void InitializeAdaptation(object viewModel)
        {
            this.ProtocolParameters.OperationName = "Adaptation";
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;

            OperationList = new List<SingleOperation>();

            // The master entry carries IS_POST_PROCESSOR false and the slave entry carries true.
            if ((viewModel as BFViewModel).DatabaseModel.UserSelectedProtocol.FlashProtocol.IsMasterSlave)
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleAdaptationMaster").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionAdaptationMaster").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
                });

                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleAdaptationSlave").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionAdaptationSlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", true) }
                });
            }
            else
            {
                OperationList.Add(new SingleOperation()
                {
                    Title = Application.Current.FindResource("JobTitleAdaptation").ToString(),
                    Description = Application.Current.FindResource("JobDescriptionAdaptationSlave").ToString(),
                    Parameters = new List<BFParameter>() { new BFParameter("IS_POST_PROCESSOR", false) }
                });
            }

            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Ignores its viewModel argument and builds three fixed entries whatever the protocol
        /// flags are. Each entry differs only in its OPERATION_NAME parameter, so picking one
        /// switches the operation run.
        /// </summary>
        private void DynoModeRead(object viewModel)
        {
            this.ProtocolParameters.OperationName = "DynoModeRead";
            this.ProtocolParameters.IsUserProvidedFilePathRequired = false;

            OperationList = new List<SingleOperation>();

            // First entry, and so the default: it reads the current dyno status.
            OperationList.Add(new SingleOperation()
            {
                Title = Application.Current.FindResource("JobTitleGetDynoModeStatus").ToString(),
                Description = Application.Current.FindResource("JobDescriptionGetDynoModeStatus").ToString(),
                Parameters = new List<BFParameter>() { new BFParameter("OPERATION_NAME", "DynoModeRead") }
            });

            // Picking this entry passes OPERATION_NAME "DynoModeOn" to ProtocolParameters through
            // the SelectedOperation setter.
            OperationList.Add(new SingleOperation()
            {
                Title = Application.Current.FindResource("JobTitleSetDynoModeOn").ToString(),
                Description = Application.Current.FindResource("JobDescriptionSetDynoModeOn").ToString(),
                Parameters = new List<BFParameter>() { new BFParameter("OPERATION_NAME", "DynoModeOn") }
            });

            // Picking this entry passes OPERATION_NAME "DynoModeOff" in the same way.
            OperationList.Add(new SingleOperation()
            {
                Title = Application.Current.FindResource("JobTitleSetDynoModeOff").ToString(),
                Description = Application.Current.FindResource("JobDescriptionSetDynoModeOff").ToString(),
                Parameters = new List<BFParameter>() { new BFParameter("OPERATION_NAME", "DynoModeOff") }
            });

            // The read status entry is selected by default, even when the constructor was called
            // with "DynoModeOn" or "DynoModeOff".
            this.SelectedOperation = OperationList[0];
        }

        /// <summary>
        /// Copies the protocol arguments and the control unit identity into ProtocolParameters.
        /// Assumes viewModel is a BFViewModel with a selected protocol, because every member is
        /// read without null checks.
        /// </summary>
        private void SetBasicParameters(object viewModel, bool isSlave)
        {
            var fViewModel = viewModel as BFViewModel;

            // True takes the flash protocol arguments, and false takes the diag protocol
            // arguments.
            if (isSlave)
            {
                this.ProtocolParameters.PrimaryArgument = fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.PrimaryArgument;
                this.ProtocolParameters.SecondaryArgument = fViewModel.DatabaseModel.UserSelectedProtocol.FlashProtocol.SecondaryArgument;

                // The user setting overrides only the secondary argument and only in the flash
                // branch; the diag branch never sees "CKS_DISABLED".
                if (Properties.Settings.Default.bDisableChecksumCorrection)
                    this.ProtocolParameters.SecondaryArgument = "CKS_DISABLED";
            }
            else
            {
                // Diag arguments are used when isSlave is false.
                this.ProtocolParameters.PrimaryArgument = fViewModel.DatabaseModel.UserSelectedProtocol.DiagProtocol.PrimaryArgument;
                this.ProtocolParameters.SecondaryArgument = fViewModel.DatabaseModel.UserSelectedProtocol.DiagProtocol.SecondaryArgument;
            }

            // These four fields are copied the same way whatever isSlave is.
            this.ProtocolParameters.BrandName = fViewModel.DatabaseModel.UserSelectedProtocol.Brand.LongName;
            this.ProtocolParameters.SupplierName = fViewModel.DatabaseModel.UserSelectedProtocol.ControlUnit.Supplier;
            this.ProtocolParameters.ControlUnitName = fViewModel.DatabaseModel.UserSelectedProtocol.ControlUnit.Name;
            this.ProtocolParameters.ProcessorName = fViewModel.DatabaseModel.UserSelectedProtocol.ControlUnit.Processor;

            // Compares after lowercasing, so "Diesel" or "PETROL" both make this true; any other
            // category, such as "gearbox", leaves it false.
            this.ProtocolParameters.EngineControlUnit = fViewModel.DatabaseModel.UserSelectedProtocol.ControlUnit.BasicCategory.ToLower() == "petrol" || fViewModel.DatabaseModel.UserSelectedProtocol.ControlUnit.BasicCategory.ToLower() == "diesel";
            // Set separately from the engine flag; a category outside petrol, diesel and gearbox
            // leaves both flags false.
            this.ProtocolParameters.TransmissionControlUnit = fViewModel.DatabaseModel.UserSelectedProtocol.ControlUnit.BasicCategory.ToLower() == "gearbox";
        }

        #endregion
    }
}
