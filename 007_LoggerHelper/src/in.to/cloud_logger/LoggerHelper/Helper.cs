/*
 * Picks the logger definition for a file-based logger mode and loads that definition into a memory
 * stream. DetectDefinition switches on the mode. Two modes probe the adapter through
 * ProtocolConfig, trying one configuration and falling back to a second. The engine modes pass the
 * base definition through unchanged. LoadBaseDefinition then looks up a key and an encoded body
 * for the chosen name and decodes them with ResponseCodes. It returns null on success or an
 * EmbeddedStrings error message otherwise.
 */
using System;
using System.IO;

namespace welsaLix.LoggerHelper
{
    public class Helper
    {
        /// <summary>
        /// Status gets a definition name only when the adapter answers. A failed configuration, or
        /// no reply on both attempts, leaves it null.
        /// </summary>
        private static void DetectLoggerAdapter(out string status)
        {
            status = null;
            if (!TryConfigure(9, 10, ProtocolConfig.StandardRequestId))
                return;

            if (IsAdapterResponding())
            {
                status = EmbeddedStrings.Get(34901);
            }
            else
            {
                // This is reached only when the first configuration succeeded but got no reply.
                // The second index pair is tried once, and if it fails, status stays null.
                if (!TryConfigure(12, 13, ProtocolConfig.StandardRequestId))
                    return;

                if (IsAdapterResponding())
                    status = EmbeddedStrings.Get(35245);
            }
        }

        /// <summary>
        /// This is the same two-step probe as DetectLoggerAdapter, but it uses ExtendedRequestId
        /// and its own result strings.
        /// </summary>
        private static void DetectLoggerAdapter2(out string status)
        {
            status = null;
            if (!TryConfigure(9, 10, ProtocolConfig.ExtendedRequestId))
                return;

            if (IsAdapterResponding())
            {
                status = EmbeddedStrings.Get(35208);
            }
            else
            {
                if (!TryConfigure(12, 13, ProtocolConfig.ExtendedRequestId))
                    return;

                if (IsAdapterResponding())
                    status = EmbeddedStrings.Get(35298);
            }
        }

        /// <summary>
        /// This always yields null, so DetectDefinition returns null for this mode, and
        /// LoadBaseDefinition then returns its null-definition message.
        /// </summary>
        private static void HondaMED1793Adapter(out string status)
        {
            status = null;
        }

        private static bool TryConfigure(int firstIndex, int secondIndex, uint requestId)
        {
            bool configured = ProtocolConfig.Configure(
                (uint)NumericConstants.GetInt(firstIndex),
                (uint)NumericConstants.GetInt(secondIndex),
                NumericConstants.GetInt(1) != 0,
                requestId);
            // The boolean is compared as 0 or 1 against NumericConstants.GetInt(0), so the outcome
            // depends on that table value.
            return (configured ? 1 : 0) != NumericConstants.GetInt(0);
        }

        private static bool IsAdapterResponding()
        {
            byte[] request = new byte[NumericConstants.GetInt(4)];
            request[NumericConstants.GetInt(0)] = (byte)NumericConstants.GetInt(1);
            byte[] response;
            ProtocolConfig.Transmit(request, out response);
            // A reply counts only when it has exactly NumericConstants.GetInt(8) bytes and its
            // first byte equals NumericConstants.GetInt(11). Any other length yields false without
            // indexing the array.
            int matched = response.Length != NumericConstants.GetInt(8)
                ? NumericConstants.GetInt(0)
                : (response[NumericConstants.GetInt(0)] == NumericConstants.GetInt(11) ? 1 : 0);
            return (byte)matched != 0;
        }

        /// <summary>
        /// Method used to choose correct definition for File based loggers like Hondata etc.
        /// </summary>
        public static string DetectDefinition(string loggerMode, string baseDefinition)
        {
            var definition = default(string);
            switch (loggerMode)
            {
                case LoggerConstants.HondataFileLoggerMode:
                    DetectLoggerAdapter(out definition);
                    break;

                case LoggerConstants.K20FileLoggerMode:
                    DetectLoggerAdapter2(out definition);
                    break;

                case LoggerConstants.Obd2EngineFileLoggerMode:
                case LoggerConstants.J1939EngineFileLoggerMode:
                    definition = baseDefinition;
                    break;

                case LoggerConstants.HondataMED1793Mode:
                    HondaMED1793Adapter(out definition);
                    break;

                default:
                    definition = null;
                    break;
            }

            // return definition name
            return definition;
        }

        public static string LoadBaseDefinition(string definition, out MemoryStream loggerDefinitionStream)
        {
            // The out stream is assigned on every path and stays empty on every failure, so
            // callers need no null check.
            loggerDefinitionStream = new MemoryStream();
            if (definition == null)
                return EmbeddedStrings.Get(35125);

            // Any exception from lookup or decoding becomes an error message instead of
            // propagating.
            try
            {
                string key = LoggerConstants.GetDefinitionKey(definition);
                if (key == null)
                    return EmbeddedStrings.Get(35091);

                string encoded = LoggerConstants.GetEncodedDefinition(definition);
                if (encoded == null)
                    return EmbeddedStrings.Get(35185);

                byte[] data = ResponseCodes.Decode(encoded, key);
                if (data == null)
                    return EmbeddedStrings.Get(35158);

                loggerDefinitionStream = new MemoryStream(data);
            }
            catch (Exception)
            {
                loggerDefinitionStream = new MemoryStream();
                return EmbeddedStrings.Get(35456);
            }

            // Null means success, and only then does the stream hold the decoded bytes.
            return null;
        }
    }
}
