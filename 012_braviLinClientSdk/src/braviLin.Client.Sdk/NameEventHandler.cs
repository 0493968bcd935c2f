/*
 * Delegate signature for handlers that receive a sender and NameEventArgs.
 */
using braviLin.Client.Sdk.EventArgs;

namespace braviLin.Client.Sdk
{
    public delegate void NameEventHandler(object sender, NameEventArgs e);
}
