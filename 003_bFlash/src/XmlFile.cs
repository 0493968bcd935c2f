using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace welsaLix.Common {
	//https://www.codeproject.com/Tips/224053/Simple-serialisation-of-your-own-classes-to-files
	//https://msdn.microsoft.com/en-us/library/ms752619.aspx

	public class XmlFile {
		#region Open

		/// <summary>
		/// Open a XML file and create a object of the given type
		/// </summary>
		public static T Open<T>(string path) {
			// FileShare.None keeps other writers and readers out while the file is being read.
			using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) {
				return Open<T>(fs);
			}
		}

		/// <summary>
		/// Open a XML stream and create a object of the given type
		/// </summary>
		public static T Open<T>(Stream stream) {
			XmlSerializer xs = new XmlSerializer(typeof(T));
			return (T)xs.Deserialize(stream);
		}

		#endregion

		#region Serialize

		/// <summary>
		/// Save the data as xml data to a stream
		/// </summary>
		public void Serialize(string path) {
			// FileMode.Create replaces any existing content.
			using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
				Serialize(fs);
			}
		}

		public void Serialize(Stream stream) {
			// Disposing the writer also closes the stream passed in.
			using (var xtw = new XmlTextWriter(stream, Encoding.UTF8)) {
				xtw.Formatting = Formatting.Indented;
				xtw.IndentChar = ' ';
				xtw.Indentation = 4;
				var xsn = new XmlSerializerNamespaces();
				// An empty prefix and namespace stop the xsi and xsd declarations from being
				// written on the root element.
				xsn.Add(string.Empty, string.Empty);
				// GetType() serializes the runtime subclass with all its public members, not just
				// XmlFile.
				var xs = new XmlSerializer(GetType());
				xs.Serialize(xtw, this, xsn);
			}
		}

		#endregion
	}
}
