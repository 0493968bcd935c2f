/*
 * Turns a legacy parameter list into a six-line text block, joined by CR LF with no trailing
 * break. The lines are a protocol family identifier, the flash library name, the checksum library
 * name, a control unit identifier, the file path and the literal PAT. The constructor wraps the
 * caller's list in BFProtocolParameters without copying it, so ToString reflects the list's
 * contents at the time of the call. GetProtocolIdentifier derives the first line from
 * OPERATION_NAME and IS_POST_PROCESSOR.
 */
using System.Collections.Generic;

using welsaLix.Updater.Common;

        
namespace welsaLix.Tools.Parameters
{
    public class BFProtocolLegacyParametersConverter
    {
        #region Members

        /// <summary>
        /// Built from characters 13 and 10, the carriage return and line feed pair placed between
        /// output lines.
        /// </summary>
        private  readonly string CarriageReturnLineFeed = new string(new char[] { (char)13, (char)10 });
        
        private BFProtocolParameters mProtocol;

        #endregion

        #region Methods

        private string GetProtocolIdentifier()
        {
            string ProtocolId = "";
            // Operation names match exactly and case-sensitively; an unlisted or missing
            // OPERATION_NAME falls to the default and gets the read family, since null matches no
            // case in a string switch.
            switch (mProtocol.OperationName)
            {
                case "ReadFlash":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_READ;
                    break;
                case "ReadFlashChecksumOnly":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_READ;
                    break;
                case "ReadEeprom":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_READ;
                    break;
                case "WriteFlash":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_WRITE;
                    break;
                case "WriteFlashChecksumOnly":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_WRITE;
                    break;
                case "WriteEeprom":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_WRITE;
                    break;
                case "WritePartitions":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_WRITE;
                    break;
                case "SupervisorEraseFlash":
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_SUPERVISOR;
                    break;
                default:
                    ProtocolId = ProtocolParameters.PROTOCOL_FAMILY_READ;
                    break;
            }
            // Reads IS_POST_PROCESSOR; for example, WriteEeprom with that flag true yields
            // "master_" followed by the write family constant.
            if (mProtocol.SlaveControlUnit)
            {
                ProtocolId = "master_" + ProtocolId;
            }
            return ProtocolId;
        }

      #endregion

      #region Constructors
      public BFProtocolLegacyParametersConverter(List<BFParameter> _Parameters)
      {
          mProtocol = new BFProtocolParameters(_Parameters);
      }
      #endregion

      #region Methods

      public override string ToString()
      {
          string flashLib = mProtocol.FlashLibraryName;
          string checksumLib = mProtocol.ChecksumLibraryName;
          // Missing values concatenate as empty strings, so brand B, supplier S, control unit C
          // and processor P give B_S_C_P, while a missing brand gives _S_C_P.
          string controlUnitIdentifier = mProtocol.BrandName + "_" +
                                         mProtocol.SupplierName + "_" +
                                         mProtocol.ControlUnitName + "_" +
                                         mProtocol.ProcessorName;
          
          string FilePath = mProtocol.FilePath;  

          return GetProtocolIdentifier() + CarriageReturnLineFeed +
                 flashLib + CarriageReturnLineFeed + 
                 checksumLib + CarriageReturnLineFeed +
                 controlUnitIdentifier + CarriageReturnLineFeed + 
                 FilePath + CarriageReturnLineFeed + "PAT";
      }

      #endregion
    }
}
