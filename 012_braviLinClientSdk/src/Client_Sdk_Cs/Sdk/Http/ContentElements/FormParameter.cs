/*
 * Holds one named text field for a multipart form, given either as a string or as an object
 * serialized to indented JSON through JObject. The field is written as a single UTF-8 form-data
 * part.
 */
using Newtonsoft.Json.Linq;
using System.Text;

internal class FormParameter
{
    public string name { get; }
    public string value { get; }
    public FormParameter(string name_, string value_)
    {
        name = name_;
        value = value_;
    }
    public FormParameter(string name_, object json_content)
    {
        name = name_;
        JObject j_content = JObject.FromObject(json_content);
        value = j_content.ToString();
    }
    /// <summary>
    /// With boundary "b", name "x" and value "1", the output is --b, a Content-Disposition line, a
    /// blank line, then 1 and CRLF.
    /// </summary>
    public byte[] ToMultipartBytes(string boundry)
    {
        string std_dataformat = "--{0}\r\nContent-Disposition: form-data; name=\"{1}\";\r\n\r\n{2}\r\n";
        string dataformat = string.Format(std_dataformat, boundry, name, this.value);
        return Encoding.UTF8.GetBytes(dataformat);
    }
}
