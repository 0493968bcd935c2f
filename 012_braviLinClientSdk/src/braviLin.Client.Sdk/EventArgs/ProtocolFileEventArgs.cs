/*
 * Adds a base protocol string to the name event data; this constructor leaves name unset.
 */
namespace braviLin.Client.Sdk.EventArgs
{
    public class ProtocolFileEventArgs :
        NameEventArgs
    {
        public ProtocolFileEventArgs(string baseProtocol)
        {
            this.baseProtocol = baseProtocol;
        }


        public string baseProtocol { get; private set; }
    }
}
