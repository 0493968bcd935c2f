/*
 * Reports version strings: the SDK version, and one string that combines this assembly's version,
 * the OS and the .NET runtime.
 */
using System;

namespace welsaLix.Tools
{
    public class ToolBox
    {
        #region Methods
        public static string ServerApiVersion
        {
            get
            {
                return braviLin.Client.Sdk.SdkClass.sdk_version;
            }
        }

        public static string ToolApiVersion
        {
            get
            {
                string version = typeof(ToolBox).Assembly.GetName().Version.ToString(4);
                string dotNetVersion = ".Net_V" + Environment.Version.ToString();
                string oSVersion = Environment.OSVersion.VersionString;
                // The result is the four-part assembly version, _SERVER_, the OS version string,
                // _.Net_V plus the runtime version, then _SDK_V with nothing after it.
                string infos = version + "_SERVER_" + oSVersion + "_" + dotNetVersion + "_" + "SDK_V";

                return infos;
            }
        }
        #endregion
    }
}
