using System;
using System.IO;
using System.Linq;
using welsaLix.Tools.Server;

namespace welsaLix.Files
{
    public partial class WelsaLixDataContainer
    {
        public static string[] DefaultLifetime => new string[7]
        {
            @"one Hour",
            @"for Session",
            @"Permanent",
            @"6 Months",
            @"12 Months",
            @"3 Months",
            @"1 Month"
        };

        static string message = string.Empty;
        static bool IsSlave => welsaLix.Tools.Server.Helper.GetDeviceType() == "Meditag";
        static byte[] MasterKey => welsaLix.Tools.Server.Helper.GetMasterKey();
        static string SlaveName => welsaLix.Tools.Server.Helper.GetDeviceOwnerName();

        /// <summary>
        /// Gets the import error description.
        /// </summary>
        /// <returns>
        /// string represents error.
        /// </returns>
        public static string GetImportErrorDescription()
        {
            return message;
        }

        /// <summary>
        /// Gets the export error description.
        /// </summary>
        /// <returns>
        /// string represents error.
        /// </returns>
        public static string GetExportErrorDescription()
        {
            return message;
        }

        /// <summary>
        /// Gets PC info.
        /// </summary>
        /// <param name="isSlave">out bool isSlave</param>
        /// <param name="masterKey">out byte[] masterKey</param>
        /// <param name="slaveName">out string slaveName</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        static bool GetPCInfo(out bool isSlave, out byte[] masterKey, out string slaveName)
        {
            isSlave = false;
            masterKey = new byte[0];
            slaveName = "";

            if (welsaLix.Tools.Server.Helper.GetDeviceType() == "Meditag")
            {
                isSlave = true;
                masterKey = welsaLix.Tools.Server.Helper.GetMasterKey();
                slaveName = welsaLix.Tools.Server.Helper.GetDeviceOwnerName();
            }

            return true;
        }

        /// <summary>
        /// Imports file from local PC.
        /// </summary>
        /// <param name="path">string path.</param>
        /// <param name="fileData">out byte[] represents file data.</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        static bool ReadFileFromDisk(string path, out byte[] fileData)
        {
            fileData = new byte[0];

            try
            {
                fileData = System.IO.File.ReadAllBytes(path);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Exports file to local PC.
        /// </summary>
        /// <param name="path">string path.</param>
        /// <param name="fileData">byte[] represents file data.</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        static bool WriteFileToDisk(string path, byte[] fileData)
        {
            try
            {
                System.IO.File.WriteAllBytes(path, fileData);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Imports file.
        /// </summary>
        /// <param name="path">string path.</param>
        /// <param name="fileData">out byte[] represents file data.</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        public static bool ImportFile(string path, out byte[] fileData)
        {
            fileData = null;
            message = "Error importing file";

            try
            {
                return IsSlave ? ImportFileFromProxy(path, MasterKey, out fileData) : ReadFileFromDisk(path, out fileData);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Imports file from Proxy.
        /// </summary>
        /// <param name="path">string path.</param>
        /// <param name="fileData">out byte[] represents file data.</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        public static bool ImportFileFromSlave(string path, out byte[] fileData)
        {
            fileData = null;
            message = "Error downloading file";

            try
            {
                return ImportFileFromProxy(path, MasterKey, out fileData);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Exports file.
        /// </summary>
        /// <param name="path">string path.</param>
        /// <param name="fileData">byte[] represents file data.</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        public static bool ExportFile(string path, byte[] fileData)
        {
            message = "Error exporting file";

            try
            {
                return IsSlave ? ExportFileToProxy(path, fileData, SlaveName, null, new string[] { welsaLix.Tools.Server.Helper.GetMasterSerialNumber() }) : WriteFileToDisk(path, fileData);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Exports file to proxy.
        /// </summary>
        /// <param name="path">string path.</param>
        /// <param name="fileData">byte[] represents file data.</param>
        /// <param name="toolsSerialNumber">string[] toolsSerialNumbers.</param>
        /// <param name="lifeTime">string lifeTime.</param>
        /// <returns>
        /// bool represnts the stutus of operations.
        /// </returns>
        public static bool ExportFileForSlaves(string path, byte[] fileData, string[] toolsSerialNumber, string lifeTime)
        {
            message = "Error exporting file for remote slaves";

            try
            {
                return ExportFileToProxy(path, fileData, null, lifeTime, toolsSerialNumber);
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
