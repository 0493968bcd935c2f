/*
 * Stores protocol settings as a list of named BFParameter entries and exposes each setting as a
 * typed property tied to a fixed parameter name. Getters search by name and type, returning null
 * for an absent string and false for an absent boolean. Setters remove an entry with that name and
 * append a new one. EditParameters merges another list through the same setters, and
 * ToParameterList hands back the live list, so callers and this object share one list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace welsaLix.Tools.Parameters
{
    public class BFProtocolParameters
    {
        #region Members

        /// <summary>
        /// Both constructors replace this; with the list-taking constructor it becomes the caller's
        /// own list object.
        /// </summary>
        private List<BFParameter> mParameters = new List<BFParameter>();

        #endregion

        #region Methods

        private string GetStringValue(string _Name)
        {
            // Returns the first entry matching both the name and the STRING type; an entry stored
            // under that name as a boolean is skipped, which gives null.
            BFParameter Parameter = mParameters.Where(x => x.Name == _Name)
                                               .Where(x => x.Type == BFParameter.ParameterType.STRING)
                                               .FirstOrDefault();

            if (Parameter != null)
                return Parameter.StringValue;

            return null;
        }

        private void SetStringValue(string _Name, string _Value)
        {
            // Remove drops only the first entry with that name, whatever its type, and Add appends
            // the replacement, so the updated setting moves to the end of the list.
            mParameters.Remove(new BFParameter(_Name, string.Empty));
            mParameters.Add(new BFParameter(_Name, _Value));
        }

        private bool GetBooleanValue(string _Name, bool _DefaultValue)
        {
            // An absent entry, or one stored as a string, falls back to _DefaultValue; every
            // property here passes false.
            BFParameter Parameter = mParameters.Where(x => x.Name == _Name)
                                               .Where(x => x.Type == BFParameter.ParameterType.BOOLEAN)
                                               .FirstOrDefault();

            if (Parameter != null)
                return Parameter.BooleanValue;
            else
                return _DefaultValue;
        }

        private void SetBooleanValue(string _Name, bool _Value)
        {
            mParameters.Remove(new BFParameter(_Name, string.Empty));
            mParameters.Add(new BFParameter(_Name, _Value));
        }

        /// <summary>
        /// Merges _Parameters into this list in order, and each entry replaces any entry with the
        /// same name, so a name repeated in the input ends with its last value. New BFParameter
        /// objects are stored rather than the input ones, and _Parameters must not be null.
        /// </summary>
        public void EditParameters(List<BFParameter> _Parameters)
        {
            foreach (BFParameter Param in _Parameters)
            {
                // Any entry that is not BOOLEAN is written as a string, carrying over its
                // StringValue, null included.
                if (Param.Type == BFParameter.ParameterType.BOOLEAN)
                {
                    this.SetBooleanValue(Param.Name, Param.BooleanValue);
                }
                else
                {
                    this.SetStringValue(Param.Name, Param.StringValue);
                }
            }
        }
        #endregion

        #region Properties

        public string ReleaseLevel
        {
            get { return GetStringValue("RELEASE_LEVEL"); }
            set { SetStringValue("RELEASE_LEVEL", value); }
        }

        public string ProtocolType
        {
            get { return GetStringValue("PROTOCOL_TYPE"); }
            set { SetStringValue("PROTOCOL_TYPE", value); }
        }

        public string PrimaryArgument
        {
            get { return GetStringValue("PRIMARY_ARGUMENT"); }
            set { SetStringValue("PRIMARY_ARGUMENT", value); }
        }

        public string SecondaryArgument
        {
            get { return GetStringValue("SECONDARY_ARGUMENT"); }
            set { SetStringValue("SECONDARY_ARGUMENT", value); }
        }

        public string FlashLibraryName
        {
            get { return GetStringValue("FLASH_LIBRARY_NAME"); }
            set { SetStringValue("FLASH_LIBRARY_NAME", value); }
        }

        public string ChecksumLibraryName
        {
            get { return GetStringValue("CHECKSUM_LIBRARY_NAME"); }
            set { SetStringValue("CHECKSUM_LIBRARY_NAME", value); }
        }

        public string OperationName
        {
            get { return GetStringValue("OPERATION_NAME"); }
            set { SetStringValue("OPERATION_NAME", value); }
        }

        public string BrandName
        {
            get { return GetStringValue("BRAND_NAME"); }
            set { SetStringValue("BRAND_NAME", value); }
        }

        public string SupplierName
        {
            get { return GetStringValue("SUPPLIER_NAME"); }
            set { SetStringValue("SUPPLIER_NAME", value); }
        }

        public string ControlUnitName
        {
            get { return GetStringValue("CONTROL_UNIT_NAME"); }
            set { SetStringValue("CONTROL_UNIT_NAME", value); }
        }

        public string ProcessorName
        {
            get { return GetStringValue("PROCESSOR_NAME"); }
            set { SetStringValue("PROCESSOR_NAME", value); }
        }

        public string FilePath
        {
            get { return GetStringValue("FILE_PATH"); }
            set { SetStringValue("FILE_PATH", value); }
        }

        public string PasswordFilePath
        {
            get { return GetStringValue("PASSWORD_FILE_PATH"); }
            set { SetStringValue("PASSWORD_FILE_PATH", value); }
        }

        public bool IsUserProvidedFilePathRequired
        {
            get { return GetBooleanValue("IS_USER_PROVIDED_FILE_PATH_REQUIRED", false); }
            set { SetBooleanValue("IS_USER_PROVIDED_FILE_PATH_REQUIRED", value); }
        }

        public bool ForcedRecovery
        {
            get { return GetBooleanValue("FORCED_RECOVERY", false); }
            set { SetBooleanValue("FORCED_RECOVERY", value); }
        }

        /// <summary>
        /// Stored under IS_POST_PROCESSOR; BFProtocolLegacyParametersConverter reads it to prefix
        /// the protocol identifier with master_.
        /// </summary>
        public bool SlaveControlUnit
        {
            get { return GetBooleanValue("IS_POST_PROCESSOR", false); }
            set { SetBooleanValue("IS_POST_PROCESSOR", value); }
        }

        public bool EngineControlUnit
        {
            get { return GetBooleanValue("IS_ENGINE_CONTROL_UNIT", false); }
            set { SetBooleanValue("IS_ENGINE_CONTROL_UNIT", value); }
        }

        public bool TransmissionControlUnit
        {
            get { return GetBooleanValue("IS_TRANSMISSION_CONTROL_UNIT", false); }
            set { SetBooleanValue("IS_TRANSMISSION_CONTROL_UNIT", value); }
        }

        public string LanguageCode
        {
            get { return GetStringValue("LANGUAGE_CODE"); }
            set { SetStringValue("LANGUAGE_CODE", value); }
        }
        #endregion

        #region Methods

        /// <summary>
        /// Generates a welsaLix.Tools.Parameters.BFParameter list
        /// </summary>
        /// <returns>welsaLix.Tools.Parameters.BFParameter list</returns>
        public List<BFParameter> ToParameterList()
        {
            // Returns the internal list itself, not a copy, so changes made through the returned
            // list show in the properties, and the reverse.
            return mParameters;
        }

        #endregion

        #region Constructor

        public BFProtocolParameters()
        {
            mParameters = new List<BFParameter>();
        }
        public BFProtocolParameters(List<BFParameter> _Parameters)
        {
            // Keeps the reference, so the caller's list and this object change together; setters
            // edit that list in place.
            mParameters = _Parameters;
        }

        #endregion
    }
}
