/*
 * Loads a string table once, in the static constructor: the resolver is called with id 0 to get
 * the resource name, that embedded resource stream goes through LoggerCommunication.Unpack, and
 * ResourceReader reads the result into the data field.
 */
using System.IO;
using System.Reflection;

internal sealed partial class EmbeddedStrings
{
    private static string data;
    private static StringResolver resolver;

    static EmbeddedStrings()
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        resolver = new StringResolver(Resolve);
        Stream stream = LoggerCommunication.Unpack(assembly.GetManifestResourceStream(resolver.Invoke(0)));
        data = new ResourceReader().Read(stream);
    }

    public EmbeddedStrings()
    {
    }

    private sealed partial class ResourceReader
    {
        public ResourceReader()
        {
        }
    }

    private delegate string StringResolver(int id);
}
