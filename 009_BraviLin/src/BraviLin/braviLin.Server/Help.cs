/*
 * Builds a help link from the base help path, a token fetched through the SDK, and query
 * parameters for the control unit and method, and reports the outcome as a status code. On status
 * 0, helpLink holds the full link. Status 1, 2 and 3 mark a WebException, a NullReferenceException
 * and any other exception; each is also recorded in Common.LastServerError.
 */
using System;

namespace welsaLix.Tools.Server
{
    public static class Help
    {
        #region Methods
        public static int GetHelpToken(string brandGroup, string supplier, string controlUnit, string processor, string method, out string helpLink)
        {
            int status = -1;
            helpLink = null;

            try
            {
                braviLin.Client.Sdk.Profile.url = welsaLix.Tools.Server.Common.ServerPath;
                // helpLink is built step by step, so after a failure past this point it holds a
                // partial link rather than null.
                helpLink = Common.BaseHelpPath;

                helpLink += braviLin.Client.Sdk.Help.getToken();
                helpLink += "&bg=" + brandGroup;
                helpLink += "&s=" + supplier;
                // Each & in controlUnit becomes N, so it cannot add query separators; a null
                // controlUnit throws here and is reported as status 2.
                helpLink += "&cu=" + controlUnit.Replace("&", "N");
                helpLink += "&p=" + processor;
                helpLink += "&m=" + method;

                status = 0;
            }
            catch (System.Net.WebException webException)
            {
                Common.LastServerError = "WebException : " + Environment.NewLine + webException.Message;
                status = 1; // Connection error
            }
            catch (System.NullReferenceException nre)
            {
                Common.LastServerError = "NullReferenceException (hardware key not imported) : " + Environment.NewLine + nre.Message;
                status = 2; // Hardware key not imported
            }
            catch (Exception except)
            {
                Common.LastServerError = "Exception (see attached log file) : " + Environment.NewLine + except.Message;
                status = 3; // Runtime error
            }
            return status;
        }
        #endregion
    }
}
