using System;
using System.IO;

namespace welsaLix.Files
{
    /// <summary>
    /// Class implements operations on TriCore Password files.
    /// </summary>
    public class PasswordFiles
    {
        private const string AppFolderName = "welsaLix";
        private const string PasswordFolderName = "TriCorePassword";
        private const string PasswordFileExtension = ".pwd";

        /// <summary>
        /// Gets the path for TriCore password file for the tool.
        /// </summary>
        /// <param name="uniqueIdentifier">string represents Tool serial number.</param>
        /// <returns>
        /// string represents full path for the TriCore password file
        /// </returns>
        public static string GetTricorePasswordFilePath(string uniqueIdentifier)
        {
            string path = null;

            try
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar
                       + "welsaLix" + Path.DirectorySeparatorChar
                       + "TriCorePassword" + Path.DirectorySeparatorChar
                       + uniqueIdentifier + ".pwd";
            }
            catch (Exception e)
            {
                path = null;
            }

            return path;
        }
    }
}
