/*
 * Keeps integer, long, float and double tables read once from an embedded resource.
 * ResourceTable's private constructor gets the resource name from nameProvider, passes the stream
 * through LoggerCommunication.Unpack and hands it to Load.
 */
using System.IO;
using System.Reflection;

internal partial class NumericConstants
{
    public NumericConstants()
    {
    }

    private partial class ResourceTable
    {
        private static readonly ResourceNameProvider nameProvider;
        internal static readonly ResourceTable Instance;
        internal int[] IntValues;
        internal long[] LongValues;
        internal float[] FloatValues;
        internal double[] DoubleValues;

        private ResourceTable()
        {
            Stream stream = LoggerCommunication.Unpack(Assembly.GetExecutingAssembly().GetManifestResourceStream(nameProvider.Invoke()));
            Load(stream);
        }
    }

    private delegate string ResourceNameProvider();
}
