/*
 * Sends a prepared web request and turns failures into SDK outcomes. A successful response is
 * logged and handed back still open. An unauthorized reply may refresh the token and resend once.
 * Any other web error has its body read, logged and folded into a rethrown WebException. The
 * profile is told of licence expiry, disabled licences and failed refreshes, and each of those
 * ends returns null.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Serilog;
using braviLin.Client.Sdk;

internal class HttpSender
{
	/// <summary>
	/// Set once at construction; when false, non-protocol failures skip the platform maintenance
	/// check and go straight to the rethrow.
	/// </summary>
	private bool throwWebExceptionWhenErrorCode = true;

	public HttpSender(bool throwWebExceptionWhenErrorCode = true)
	{
		this.throwWebExceptionWhenErrorCode = throwWebExceptionWhenErrorCode;
	}

	/// <summary>
	/// Sends at most twice. The first 401 can set retry, but only when the request's table-named
	/// header starts with the table prefix and the token refresh succeeds. The request is then
	/// rebuilt through rebuild, or req is reused when none is given, and the loop sends again. A
	/// second 401 logs and returns null.
	/// </summary>
	public HttpWebResponse request(IWebRequest req, byte[] originalBody = null, Func<IWebRequest> rebuild = null)
	{
		if (req == null)
			return (null);
		bool retry = false;
		do
		{
			try
			{
				HttpWebResponse resp = catched_send(req);
				return (resp);
			}
			catch (WebException ec) when(ec.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ec.Response).StatusCode == HttpStatusCode.Unauthorized)
			{
				if (retry) {
					Log.Error (StringTable.Get(39619));
					return (null);
				}
				// The error body is parsed before the header check, so expired or disabled licence
				// codes end the call even when a refresh would otherwise be tried.
				var e = __error_to_object<ErrorResponse> (ec);
				if (e.error == StringTable.Get(39575)) {
					Profile.RaiseLicenseExpired ();
					return (null);
				}
				if (e.error == StringTable.Get(39590)) {
					Profile.RaiseLicenseDisabled (e.error_description);
					return (null);
				}
				String authenticate = req.Headers.Get (StringTable.Get(39600));
				if (authenticate != null && authenticate.StartsWith (StringTable.Get(39238))) {
					var ok = Profile.TryRefreshToken ();
					if (!ok) {
						Profile.RaiseAuthenticationRequired();
						return (null);
					}
					retry = true;
					req = rebuild?.Invoke () ?? req;
				} 
				else {
					return (null);
				}
				continue;
			}
			catch (WebException ec)
			{
				// Reading the body here closes the error response. A body that isn't valid JSON
				// leaves bodyEx null, and the original exception message is kept.
				var c = __catch_error_response (ec);
				if (throwWebExceptionWhenErrorCode) {
					string platformErrorPackage = null;
					if (originalBody != null){
						platformErrorPackage = Encoding.UTF8.GetString (originalBody);
					}
					if (ec.Status != WebExceptionStatus.ProtocolError && Platform.maintained (ec, req, platformErrorPackage) == StringTable.Get(39246)) {
						throw new PlatformDownException ();
					}
				}
				ErrorResponse bodyEx = null;
				if (!string.IsNullOrEmpty (c)) {
					try {
						bodyEx = JsonConvert.DeserializeObject<ErrorResponse> (c);
					} catch (JsonException) {
					}
				}
				throw new WebException (bodyEx?.message ?? ec.Message, ec, ec.Status, ec.Response);
			}
		} while (retry);
		return (null);
	}
	private HttpWebResponse catched_send(IWebRequest req)
	{
		HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
		Log.Information(StringTable.Get(39253), resp.ProtocolVersion, (int)resp.StatusCode, resp.StatusDescription, resp.Headers.ToString());
		return (resp);
	}
	private T __error_to_object<T>(WebException webError)
	{
		var body = __catch_error_response(webError);
		return JsonConvert.DeserializeObject<T>(body);
	}
	/// <summary>
	/// Returns null when the exception carries no response, which callers treat as having no error
	/// body.
	/// </summary>
	private string __catch_error_response(WebException error)
	{
		Log.Error<WebExceptionStatus, string>(error, StringTable.Get(39199), error.Status, error.Message);
		String body = null;
		if (error.Response != null) {
			HttpWebResponse describe = (HttpWebResponse)error.Response;
			body = read_body_to_string (describe);

			Log.Error (StringTable.Get(39211), describe.ProtocolVersion, (int)describe.StatusCode, 
				describe.StatusDescription, describe.Headers.ToString(), body);
			describe.Close();
		}
		return (body);
	}
	private string read_body_to_string(HttpWebResponse resp)
	{
		if (resp == null)
			return (null);
		StreamReader reader = new StreamReader (resp.GetResponseStream ());
		string buffer = reader.ReadToEnd ();
		reader.Close ();
		Log.Information (StringTable.Get(39419), buffer);
		return (buffer);
	}
}
