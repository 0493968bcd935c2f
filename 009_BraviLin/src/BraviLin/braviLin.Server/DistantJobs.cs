using System;
using System.Net;

using braviLin.Client.Sdk;

namespace welsaLix.Tools.Server
{
    public class DistantJobs
    {
        #region Methods

        /// <summary>
        /// Run a command on the server with arguments and return results on succes or retrieve error on failure.
        /// </summary>
        /// <param name="workerName">The command name to run</param>
        /// <param name="workerArguments">An array of string containing the arguments for the command</param>
        /// <param name="workerResult">The resulting string returned if success or the error returned if exception raised</param>
        /// <returns></returns>
        public static int ExecuteCommand(string workerName, string[] workerArguments, out string workerResult)
        {
            // Every path overwrites this: 0 on success, 1 on WebException, 2 on
            // NullReferenceException and 3 on any other exception.
            int status = -1;
            workerResult = string.Empty;

            try
            {
                // The server address is reread on each call, so a change to BRAVILIN_SERVER_URL
                // takes effect on the next command.
                Profile.url = Common.ServerPath;
                workerResult = Command.Run(workerName, workerArguments);
                status = 0;
            }
            catch (WebException webException)
            {
                // On failure, workerResult holds the bare exception message and LastServerError a
                // labelled copy of it.
                workerResult = webException.Message;
                Common.LastServerError = "WebException : " + System.Environment.NewLine + webException.Message;
                status = 1; // Connection error
            }
            catch (NullReferenceException nre)
            {
                workerResult = nre.Message;
                Common.LastServerError = "NullReferenceException (hardware key not imported) : " + System.Environment.NewLine + nre.Message;
                status = 2; // Hardware key not imported
            }
            catch (Exception except)
            {
                workerResult = except.Message;
                Common.LastServerError = "Exception (see attached log file) : " + System.Environment.NewLine + except.Message;
                status = 3; // Runtime error
            }

            return status;
        }

        #endregion

    }
}
