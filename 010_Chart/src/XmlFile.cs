using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace welsaLix.Chart;

//Serializes a data class to an xml file.
/// <summary>
/// Class that allows serizalizing to and from xml in a simply way. Simply pu the data class you want to save inside this class (or leave the data class to be inside this class).
/// </summary>
public class XmlFile
{
    //Deserialize
    public static T Open<T>(string path)
    {
        // FileShare.None makes other opens of the file fail while it is being read.
        using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            return Open<T>(stream);
    }
    public static T Open<T>(Stream stream)
    {
        XmlSerializer reader = new XmlSerializer(typeof(T));

        // Malformed XML or a type mismatch throws InvalidOperationException.
        return (T)reader.Deserialize(stream);
    }

    //Serialize

    public void Serialize(string path)
    {
        // FileMode.Create truncates an existing file.
        using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            Serialize(stream);
    }
    public void Serialize(Stream stream)
    {
        using (XmlTextWriter writer = new XmlTextWriter(stream, Encoding.UTF8))
        {
            writer.Formatting = System.Xml.Formatting.Indented;
            writer.IndentChar = '\t';
            writer.Indentation = 1;

            //The namespaces part may not be needed.
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace keeps the xsi and xsd declarations off
            // the root element.
            ns.Add("", "");

            // GetType serializes the runtime type, so derived classes write all of their own
            // fields.
            new XmlSerializer(this.GetType()).Serialize(writer, this, ns);
        }
    }
}
