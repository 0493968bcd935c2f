/*
 * Event data holding a name; the internal setter lets assembly code fill it in later.
 */
namespace braviLin.Client.Sdk.EventArgs
{
    public class NameEventArgs : System.EventArgs
    {
        public NameEventArgs()
        {
        }

        public NameEventArgs(string name)
        {
            this.name = name;
        }


        public string name { get; internal set; }
    }
}
