using System;
using System.Net;
using System.Text;

namespace braviLin.Client.Sdk
{
    public class Encoding : SdkClass
    {
        public string header_key { get; set; }
        public string encryption_key { get; set; }

        internal Encoding() { }

        public static Encoding encode(string lifetime, params string[] serial_numbers)
        {
            var data = new { lifetime, serial_numbers };

			try {
				return HttpClients.authHttp.post<Encoding> ("v1/encodings", data);
			}
			catch (WebException ex) {
				throw new EncodingException (ex.Message);
			}
        }

        public static Encoding decode(string header_key)
        {
            var data = new { header_key };
			try {
				return HttpClients.authHttp.post<Encoding> ("v1/encodings/decode", data);
			}
			catch (WebException ex) {

				if (ex.Status == WebExceptionStatus.ProtocolError &&
					((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound) {
					throw new EncodingException ("Unknown encryption");
				}
				else if (ex.Status == WebExceptionStatus.ProtocolError &&
					((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden) {
					throw new EncodingException (ex.Message);
				}
				else {
					throw new EncodingException (ex.Message);
				}
			}
        }
    }

    public class EncodingException : Exception
    {
        public EncodingException(string message) : base(message) { }
    }
}
