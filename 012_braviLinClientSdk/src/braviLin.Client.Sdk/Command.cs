/*
 * Runs a named command on the server by posting its name and arguments to "/command/run" through
 * the authenticated HTTP client, and returns the result string. HTTP 404, 403 and 429 replies
 * raise the matching static event with the command name, and the method then returns null. A reply
 * whose status is "ERR" becomes a CommandException. Other failures reach the caller unchanged.
 */
using System;
using System.Net;
using braviLin.Client.Sdk.EventArgs;
using CmdType = System.String;

namespace braviLin.Client.Sdk
{
    public class Command : SdkClass
    {
        /// <summary>
        /// 请求次数过多
        /// </summary>
        public static event NameEventHandler TooManyAttempts;

        /// <summary>
        /// Hypertext Transfer Protocol (HTTP) 403 Forbidden
        /// </summary>
        public static event NameEventHandler AccessDenied;

        /// <summary>
        /// Hypertext Transfer Protocol (HTTP) 404 Not Found
        /// </summary>
        public static event NameEventHandler NotFound;

        /// <summary>
        /// Only code in this assembly can create an instance; every member shown is static.
        /// </summary>
        internal Command() { }

        public static string Run(CmdType name, string[] args = null)
        {
            // A null args becomes an empty array, so the posted body always carries an args array.
            var data = new
            {
                name,
                args = args ?? new string[0],
            };

            CommandResponse response = null;
            try
            {
                // The filters below catch only protocol errors with those three status codes; any
                // other WebException propagates.
                response = HttpClients.authHttp.Post<CommandResponse>("/command/run", data);
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError &&
                ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.NotFound)
            {
                // Subscribers learn the command name and the reason, while the caller only sees
                // null.
                _onCommandNotFound(name);
                return null;
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError &&
                ((HttpWebResponse)e.Response).StatusCode == HttpStatusCode.Forbidden)
            {
                _onCommandAccessDenied(name);
                return null;
            }
            catch (WebException e) when (e.Status == WebExceptionStatus.ProtocolError &&
                ((HttpWebResponse)e.Response).StatusCode == (HttpStatusCode)429)
            {
                _onCommandTooManyAttempts(name);
                return null;
            }

            // A null response returns null without raising any event.
            if (response == null) return null;

            // The match is exact and case-sensitive; any other status falls through to the result.
            if (response.status == @"ERR")
            {
                throw new CommandException(response.errcode, response.errmsg);
            }

            return response.result;
        }


        #region Events
        private static void _onCommandTooManyAttempts(string name)
        {
            // The sender is null because the event is static; with no subscribers nothing happens.
            TooManyAttempts?.Invoke(null, new NameEventArgs(name));
        }

        private static void _onCommandAccessDenied(string name)
        {
            AccessDenied?.Invoke(null, new NameEventArgs(name));
        }

        private static void _onCommandNotFound(string name)
        {
            NotFound?.Invoke(null, new NameEventArgs(name));
        }
        #endregion
    }
}
