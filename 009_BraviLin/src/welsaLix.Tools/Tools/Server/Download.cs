/*
 * Fetches named resources (protocol modules, checksum files, protocol files and logger
 * definitions) from the server through the SDK and returns their bytes with an integer status.
 * Each fetch points the SDK's static Profile at Common.ServerPath, looks the item up by path,
 * downloads it if found and turns every outcome into a code: 0 found, 10 not found, 11 a
 * NullReferenceException, 5 any other unexpected exception (its message goes to
 * Common.LastServerError), or whatever Common.ParseWebException returns for a WebException. The
 * compressed variant reuses the protocol-file fetch and decompresses its bytes only when that
 * fetch returned 0.
 */
using braviLin.Client.Sdk;
using System;
using System.Net;

namespace welsaLix.Tools.Server
{
    public static class Download
    {
        public static int DownloadProtocolModuleIfExist(string relativeFilePath, out string environement, out Byte[] fileData)
        {
            // Outputs start as an empty array and empty string, so callers get those, not null, on
            // every failure code.
            fileData = new Byte[0];

            environement = string.Empty;

            // The -1 starting value is replaced on every path, because each branch and catch
            // assigns a code.
            Int32 inithError = -1;

            try
            {
                // Profile.url is assigned before each lookup, so the SDK queries whatever
                // Common.ServerPath holds at call time.
                Profile.url = Common.ServerPath;

                Protocol protocol = Protocol.get(relativeFilePath);

                // A null lookup result means the server has no such module; this is reported as 10
                // and is not treated as an exception.
                if (protocol != null)
                {
                    fileData = protocol.download();

                    // The environment name is set only on success; on any other code it stays
                    // empty.
                    environement = protocol.environment;

                    inithError = 0;
                }
                else
                {
                    inithError = 10;
                }
            }
            catch (WebException x)
            {
                // Turning a WebException into a code is left to Common.ParseWebException, so its
                // numbering must not clash with 0, 5, 10 or 11.
                inithError = Common.ParseWebException(x);
            }
            catch (NullReferenceException)
            {
                inithError = 11;
            }
            catch (Exception x)
            {
                // Only this catch records text in Common.LastServerError; the other codes leave it
                // unchanged.
                Common.LastServerError = "Unhandled server exception" + System.Environment.NewLine + x.Message;

                inithError = 5;
            }

            return inithError;
        }

        public static int DownloadChecksumModuleIfExist(string relativeFilePath, out Byte[] fileData)
        {
            fileData = new Byte[0];

            Int32 inithError = -1;

            try
            {
                Profile.url = Common.ServerPath;

                Checksum checksumFile = Checksum.get(relativeFilePath);

                if (checksumFile != null)
                {
                    fileData = checksumFile.download();

                    inithError = 0;
                }
                else
                {
                    inithError = 10;
                }
            }
            catch (WebException x)
            {
                inithError = Common.ParseWebException(x);
            }
            catch (NullReferenceException)
            {
                inithError = 11;
            }
            catch (Exception x)
            {
                Common.LastServerError = "Unhandled server exception" + System.Environment.NewLine + x.Message;

                inithError = 5;
            }

            return inithError;
        }

        public static int DownloadProtocolFileIfExist(string baseProtocol, string relativeFilePath, out Byte[] fileData)
        {
            fileData = new Byte[0];

            Int32 inithError = -1;

            try
            {
                Profile.url = Common.ServerPath;

                ProtocolFile protocolFile = ProtocolFile.get(baseProtocol, relativeFilePath);

                if (protocolFile != null)
                {
                    fileData = protocolFile.download();

                    inithError = 0;
                }
                else
                {
                    inithError = 10;
                }
            }
            catch (WebException x)
            {
                inithError = Common.ParseWebException(x);
            }
            catch (NullReferenceException)
            {
                inithError = 11;
            }
            catch (Exception x)
            {
                Common.LastServerError = "Unhandled server exception" + System.Environment.NewLine + x.Message;

                inithError = 5;
            }

            return inithError;
        }

        /// <summary>
        /// Works like DownloadProtocolFileIfExist and returns the same code, but the bytes are
        /// LZMA-decompressed before they are handed back.
        /// </summary>
        public static int DownloadPakProtocolFileIfExist(string baseProtocol, string relativeFilePath, out Byte[] fileData)
        {
            fileData = new Byte[0];

            byte[] compressedData;

            Int32 inithError = DownloadProtocolFileIfExist(baseProtocol, relativeFilePath, out compressedData);

            if (inithError == 0)
            {
                // Decompression sits outside any try block, so an exception from Decompress
                // reaches the caller instead of becoming a code.
                fileData = UncompressLZMA.Decompress(compressedData);
            }

            return inithError;
        }

        public static int DownloadLoggerDefinitionIfExist(string relativeFilePath, out Byte[] fileData)
        {
            fileData = new Byte[0];

            Int32 inithError = -1;

            try
            {
                Profile.url = Common.ServerPath;

                Blogdefinition blogdefinition = Blogdefinition.get(relativeFilePath);

                if (blogdefinition != null)
                {
                    fileData = blogdefinition.download();

                    inithError = 0;
                }
                else
                {
                    inithError = 10;
                }
            }
            catch (WebException x)
            {
                inithError = Common.ParseWebException(x);
            }
            catch (NullReferenceException)
            {
                inithError = 11;
            }
            catch (Exception x)
            {
                Common.LastServerError = "Unhandled server exception" + System.Environment.NewLine + x.Message;

                inithError = 5;
            }

            return inithError;
        }
    }
}
