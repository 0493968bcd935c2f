/*
 * Assembles one HTTP request through chained calls and reads its reply in the shape the caller
 * asks for. Setters record the method, path, content type and a body buffer. create() builds the
 * request from the shared factory, runs every handler and writes the buffered body. request()
 * hands that request to HttpSender, passing create as the rebuild callback so a token refresh can
 * resend. The reply waits in response until a conversion or get_body_to reads and closes it, so
 * one send supports one read, and licence data found in a header or a JSON envelope goes to the
 * profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Serilog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using braviLin.Client.Sdk;

internal class RequestBuilder
{
	/// <summary>
	/// Used by create() when no request_* or set_method call is made.
	/// </summary>
	private string method = StringTable.Get(39766);
	private string path = null;
	/// <summary>
	/// Holds the whole body until create() writes it. add_content and add_file replace it, and the
	/// first form call swaps it for a fresh stream.
	/// </summary>
	private MemoryStream bodyStream = null;
	private string contentType = null;
	private string boundary = null;
	private string url = null;
	private List<IRequestHandler> accessed = null;
	private HttpSender http = null;
	private HttpWebResponse response = null;

	public RequestBuilder(List<IRequestHandler> riskControlHandler, string url, bool throwWebExceptionWhenErrorCode = true)
	{
		this.accessed = riskControlHandler;
		this.url = url;
		this.http = new HttpSender(throwWebExceptionWhenErrorCode);
	}
	public RequestBuilder request_post()
	{
		return this.set_method(StringTable.Get(39762));
	}
	public RequestBuilder request_get()
	{
		return this.set_method(StringTable.Get(39774));
	}
	public RequestBuilder request_head()
	{
		return this.set_method(StringTable.Get(39781));
	}
	public RequestBuilder request_put()
	{
		return this.set_method(StringTable.Get(39777));
	}
	public RequestBuilder set_method(string method)
	{
		this.method = method;
		return this;
	}
	public RequestBuilder set_path(string path)
	{
		this.path = path;
		return this;
	}
	/// <summary>
	/// A null obj still sets the content type but keeps any earlier body.
	/// </summary>
	public RequestBuilder add_content(object obj)
	{
		this.contentType = StringTable.Get(39790);
		if(obj != null)
		{
			JObject jo = JObject.FromObject (obj);
			this.bodyStream = new MemoryStream(Encoding.UTF8.GetBytes (jo.ToString ()));
			Log.Information(StringTable.Get(39801), jo.ToString());
		}
		return this;
	}
	public RequestBuilder add_file(string body, string contentType = "application/octet-stream")
	{
		this.contentType = contentType;
		if(body != null)
		{
			this.bodyStream = new MemoryStream(Encoding.UTF8.GetBytes (body));
			// Only the first 100 characters are logged; a 40-character body is logged whole.
			Log.Information(StringTable.Get(39699), body.Substring(0, Math.Min(100, body.Length)));
		}
		return this;
	}
	/// <summary>
	/// fds must be non-null. Each part's header bytes are appended in array order after any earlier
	/// form parts, and all parts share one boundary.
	/// </summary>
	public RequestBuilder add_form_data(FormFile[] fds)
	{
		ensure_boundary();
		foreach (FormFile fd in fds) {
			byte[] data = fd.get_form_data_header (boundary);
			this.bodyStream.Write (data, 0, data.Length);
		}
		return this;
	}
	public RequestBuilder add_form_multipart(FormField[] fms)
	{
		ensure_boundary();
		foreach (FormField fm in fms) {
			byte[] data = fm.get_form_multipart_header (this.boundary);
			this.bodyStream.Write (data, 0, data.Length);
		}
		return this;
	}
	private void ensure_boundary()
	{
		if (boundary == null) {
			// Built once per builder from the current tick count, so later form calls reuse it and
			// the content type carries the same value. This also discards any body set earlier by
			// add_content or add_file.
			boundary = StringTable.Get(39729) + DateTime.Now.Ticks.ToString (StringTable.Get(39892));
			contentType = StringTable.Get(39894) + boundary;
			bodyStream = new MemoryStream ();
		}
	}
	private void write_boundary_sign()
	{
		// Does nothing for non-form bodies; for form bodies it appends the closing marker to
		// bodyStream itself.
		if (boundary != null) {
			byte[] data = Encoding.ASCII.GetBytes (StringTable.Get(39927) + boundary + StringTable.Get(39922));
			bodyStream.Write (data, 0, data.Length);
		}
	}
	/// <summary>
	/// Returns null when a handler rejects the request, and in that case no body is written.
	/// </summary>
	public IWebRequest create()
	{
		IWebRequest request = this.req(this.method, this.path, this.contentType);
		if (request != null && this.bodyStream != null) {
			this.write_boundary_sign ();
			Stream requestStream = request.GetRequestStream();
			byte[] buffer = this.bodyStream.ToArray ();
			requestStream.Write (buffer, 0, buffer.Length);
			requestStream.Flush ();
			requestStream.Close ();
		}
		return (request);
	}
	public RequestBuilder request()
	{
		IWebRequest req = this.create ();
		// The body array is taken after create() has appended the closing form marker. Passing
		// create lets a retried send build a fresh request with the body written again.
		this.response = this.http.request(req, (bodyStream != null) ? bodyStream.ToArray() : null, this.create);
		return this;
	}
	public T convert_body_to<T>()
	{
		return this.request ().get_body_to<T> ();
	}
	public static implicit operator HttpWebResponse(RequestBuilder factory)
	{
		return (factory.response);
	}
	public static implicit operator byte[](RequestBuilder factory)
	{
		if (factory.response == null)
			return (null);
		// A header-carried licence is base64-encoded JSON, and it is applied to the profile before
		// the body is read.
		var platformEncryptData = factory.response.Headers[StringTable.Get(39935)];
		if (platformEncryptData != null) {
			var data = Encoding.UTF8.GetString (Convert.FromBase64String (platformEncryptData));
			DeviceLicense iv = JsonConvert.DeserializeObject<DeviceLicense> (data);
			if (iv != null)
				Profile.ApplyStatus (iv);
		}
		byte[] buffer = read_body(factory.response);
		var md5 = factory.response.Headers[StringTable.Get(39822)];
		factory.response.Close ();
		if (md5 != null) {
			// The body's MD5 becomes lowercase hex: bytes AB 01 give the BitConverter text AB-01,
			// then the table separator is removed. Any difference from the header value throws,
			// and by then the response is already closed.
			byte[] respHash = System.Security.Cryptography.MD5.Create().ComputeHash(buffer);
			var hashHex = BitConverter.ToString(respHash).Replace(StringTable.Get(39832), "").ToLower();
			if (hashHex != md5) {
				throw new Exception (StringTable.Get(39834));
			}
		}
		return (buffer);
	}
	public static implicit operator string(RequestBuilder factory)
	{
		if (factory.response == null)
			return (null);
		string buffer = factory.read_body_to_string (factory.response);
		factory.response.Close ();
		return (buffer);
	}
	private static byte[] read_body(HttpWebResponse rsp)
	{
		MemoryStream ms = new MemoryStream();
		// Copies the stream in 1 MiB chunks until Read returns 0; ToArray still works after the
		// MemoryStream is closed.
		byte[] chunk = new byte[1048576];
		int length = 0;
		Stream body = rsp.GetResponseStream ();
		while((length = body.Read (chunk, 0, 1048576)) != 0)
		{
			ms.Write (chunk, 0, length);
		}
		ms.Close ();
		return(ms.ToArray ());
	}
	public T get_body_to<T>()
	{
		if (this.response == null)
			return default (T);
		string json = this.read_body_to_string (this.response);
		this.response.Close ();
		// Tries the envelope shape first. When it has non-null data, its licence goes to the
		// profile, or the data itself when T is DeviceLicense. Otherwise the same text is parsed
		// as T directly.
		var obj = JsonConvert.DeserializeObject<LicenseEnvelope<T>> (json);
		if (obj != null && obj.data != null)
		{
			if (obj.license != null) {
				Profile.ApplyStatus(obj.license);
			} 
			else if (typeof(T) == typeof(DeviceLicense)) {
				Profile.ApplyStatus((object)obj.data as DeviceLicense);
			}
			return (obj.data);
		}
		return JsonConvert.DeserializeObject<T> (json);
	}
	private string read_body_to_string(HttpWebResponse rsp)
	{
		if (rsp == null)
			return (null);
		StreamReader reader = new StreamReader (rsp.GetResponseStream ());
		string buffer = reader.ReadToEnd ();
		reader.Close ();
		Log.Information (StringTable.Get(39494), buffer);
		return (buffer);
	}
	private IWebRequest req(string method, string path, string contentType = null)
	{
		string u = this.url;
		// Drops any trailing slash from the url first. A path starting with the table prefix is
		// then appended as is; any other path gets the table separator in between.
		if (path.StartsWith (StringTable.Get(39515))) {
			u = u.TrimEnd ('/') + path;
		} 
		else {
			u = u.TrimEnd ('/') + StringTable.Get(39525) + path;
		}

		// Recreated here if a caller has set the shared factory to null.
		if (RequestWrapper == null) {
			RequestWrapper = new RequestFactory();
		}
		IWebRequest request = RequestWrapper.Create(u);
		request.Proxy = null;
		// Content type is set only for the two table-named methods; other methods send none.
		if (method == StringTable.Get(39523) || method == StringTable.Get(39535)) request.ContentType = contentType;
		request.Accept = StringTable.Get(39530);
		request.Method = method;
		request.Headers.Add (StringTable.Get(39542), StringTable.Get(39425));
		if (!work_through (request))
			return (null);
		Log.Information(StringTable.Get(39446), request.ProtocolVersion, request.Method, request.RequestUri, string.Join(", ", request.Headers.AllKeys));
		return (request);
	}
	/// <summary>
	/// Handlers run in list order, and the first false stops the rest; a null list accepts every
	/// request.
	/// </summary>
	private bool work_through(IWebRequest request)
	{
		if (this.accessed != null) {
			foreach (IRequestHandler rule in this.accessed) {
				bool ok = rule.handle (request);
				if (!ok)
					return (false);
			}
		}
		return (true);
	}
	// Variables
	public static IWebRequestFactory RequestWrapper = new RequestFactory();
}
