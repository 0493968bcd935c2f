/*
 * Holds one file part for a multipart form, tagging its bytes with a content type picked by the
 * constructor. Raw bytes are tagged octet-stream, strings are UTF-8 encoded as application/text,
 * and objects are serialized to indented JSON through JObject as application/json.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Text;

internal class MultipartFile
{
    public string name { get; }
    public string filename { get; }
    public byte[] content { get; }
    public string contentType { get; }
    public MultipartFile(string name_, string filename_, byte[] content_)
    {
        name = name_;
        filename = filename_;
        contentType = "application/octet-stream";
        content = content_;
    }
    /// <summary>
    /// A string argument binds to this overload rather than the object one, so plain text is not
    /// sent as JSON.
    /// </summary>
    public MultipartFile(string name_, string filename_, string content_)
    {
        name = name_;
        filename = filename_;
        contentType = "application/text";
        content = Encoding.UTF8.GetBytes(content_);
    }
    /// <summary>
    /// JObject.FromObject throws if the value does not serialize to a JSON object, such as an array
    /// or a number.
    /// </summary>
    public MultipartFile(string name_, string filename_, object json_content)
    {
        name = name_;
        filename = filename_;
        contentType = "application/json";
        JObject j_content = JObject.FromObject(json_content);
        content = Encoding.UTF8.GetBytes(j_content.ToString());
    }


    /// <summary>
    /// Writes the boundary, Content-Type and Content-Disposition headers and a blank line, then the
    /// raw content bytes. Nothing is appended after the content.
    /// </summary>
    public byte[] ToMultipartBytes(string boundry)
    {
        string std_dataformat = "--{0}\r\nContent-Type: {3}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\n\r\n";
        string dataformat = string.Format(std_dataformat, boundry, name, filename, contentType);
        List<byte> allBytes = new List<byte>();
        allBytes.AddRange(Encoding.UTF8.GetBytes(dataformat));
        allBytes.AddRange(content);
        return allBytes.ToArray(); 
    }
}
