/*
 * Event data holding the reason a license was disabled, fixed at construction.
 */
using System;

namespace braviLin.Client.Sdk.EventArgs
{
    public class LicenseDisabledEventArgs : System.EventArgs
    {
        public LicenseDisabledEventArgs(string reason)
        {
            this.reason = reason;
        }


        public string reason { get; }
    }
}
