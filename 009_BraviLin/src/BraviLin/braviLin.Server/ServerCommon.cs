/*
 * Holds shared server settings, error code constants and the text of the last server error, plus
 * helpers for the SDK version and WebException status codes.
 */
using System.Net;

namespace welsaLix.Tools.Server
{
    public static class Common
    {
        #region CONSTANTS

        // The one setting for every braviLin server address (licence, tools resources, remote API):
        // environment variable BRAVILIN_SERVER_URL, else the local stand-in (stubs/braviLinServer).
        public const string DefaultServerPath = @"http://127.0.0.1:47811";
        /// <summary>
        /// The variable is read on every access, so a change to BRAVILIN_SERVER_URL within the
        /// process applies on the next call; only a null value falls back to the default.
        /// </summary>
        public static string ServerPath => System.Environment.GetEnvironmentVariable("BRAVILIN_SERVER_URL") ?? DefaultServerPath;
        public  const string BaseHelpPath = @"https://docs.example/help/";

        public const int OtpCodeSize = 6;

        //COMMON SERVER ERROR
        public const int ErrorTypeFileNotFound = -10;
        public const int ErrorNullReferenceException = -2;
        public const int ErrorInvalid = -1;
        public const int ErrorNoError = 0;

        #endregion

        #region ATTRIBUTES

        /// <summary>
        /// Shared by all callers; Help.GetHelpToken and DistantJobs.ExecuteCommand overwrite it on
        /// each failure and leave it unchanged on success.
        /// </summary>
        public static string LastServerError { get; set; } = string.Empty;

        #endregion

        #region METHODS

        public static string GetSdkVersion()
        {
            return global::braviLin.Client.Sdk.SdkClass.sdk_version;
        }

        public static int ParseWebException(WebException webException)
        {
            // With no response attached, the numeric value of ConnectFailure is returned;
            // otherwise the HTTP status is returned, such as 404 for Not Found.
            HttpWebResponse response = ((HttpWebResponse)webException.Response);
            if (response == null)
                return (int)WebExceptionStatus.ConnectFailure;
            return (int)response.StatusCode;
        }

        public static string GetErrorDescription(int ErrorCode)
        {
            string Description = string.Empty;

            return Description;
        }

        #endregion

    }
}
