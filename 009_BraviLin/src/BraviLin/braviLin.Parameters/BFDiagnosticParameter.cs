/*
 * Keeps diagnostic fault data as a private list of BFParameter entries and exposes each value as a
 * property tied to a fixed parameter name. Until a property is set, a string property reads back
 * null and a boolean property reads back false. Every setter uses the same remove-then-add step.
 * That step relies on BFParameter equality comparing names only, so each name holds at most one
 * entry, and an updated entry moves to the end of the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace welsaLix.Tools.Parameters
{
    public class BFDiagnosticParameter
    {
        #region Fields

        /// <summary>
        /// Starts empty and is changed only by the private setters; no member hands the list out.
        /// </summary>
        List<BFParameter> Parameters = new List<BFParameter>();

        #endregion

        #region Methods

        private string GetStringValue(string _Name)
        {
            // The lookup matches both name and type, so a name last set as a boolean reads back
            // null here; == compares ordinally and case-sensitively.
            BFParameter Parameter = Parameters.Where(x => x.Name == _Name)
                                              .Where(x => x.Type == BFParameter.ParameterType.STRING)
                                              .FirstOrDefault();

            if (Parameter != null)
                return Parameter.StringValue;

            return null;
        }

        private void SetStringValue(string _Name, string _Value)
        {
            // The placeholder's type and empty value play no part, since BFParameter.Equals
            // compares only Name; Remove drops the existing entry of either type, and the new one
            // is appended.
            Parameters.Remove(new BFParameter(_Name, string.Empty));
            Parameters.Add(new BFParameter(_Name, _Value));
        }

        private bool GetBooleanValue(string _Name, bool _DefaultValue)
        {
            BFParameter Parameter = Parameters.Where(x => x.Name == _Name)
                                              .Where(x => x.Type == BFParameter.ParameterType.BOOLEAN)
                                              .FirstOrDefault();

            if (Parameter != null)
                return Parameter.BooleanValue;

            return _DefaultValue;
        }

        private void SetBooleanValue(string _Name, bool _Value)
        {
            // This is the same replace step as for strings, so setting DIAG_MIL_ENABLED to true
            // and then false leaves one entry holding false.
            Parameters.Remove(new BFParameter(_Name, string.Empty));
            Parameters.Add(new BFParameter(_Name, _Value));
        }

        #endregion

        #region Properties

        public string ErrorCode
        {
            get { return GetStringValue("DIAG_ERROR_CODE"); }
            set { SetStringValue("DIAG_ERROR_CODE", value); }
        }

        public string DtcCode
        {
            get { return GetStringValue("DIAG_DTC_CODE"); }
            set { SetStringValue("DIAG_DTC_CODE", value); }
        }

        public string Description
        {
            get { return GetStringValue("DIAG_DESCRIPTION"); }
            set { SetStringValue("DIAG_DESCRIPTION", value); }
        }

        public bool FaultPending
        {
            get { return GetBooleanValue("DIAG_FAULT_PENDING", false); }
            set { SetBooleanValue("DIAG_FAULT_PENDING", value); }
        }

        public bool FaultConfirmed
        {
            get { return GetBooleanValue("DIAG_FAULT_CONFIRMED", false); }
            set { SetBooleanValue("DIAG_FAULT_CONFIRMED", value); }
        }

        public bool MilEnabled
        {
            get { return GetBooleanValue("DIAG_MIL_ENABLED", false); }
            set { SetBooleanValue("DIAG_MIL_ENABLED", value); }
        }

        #endregion
    }
}
