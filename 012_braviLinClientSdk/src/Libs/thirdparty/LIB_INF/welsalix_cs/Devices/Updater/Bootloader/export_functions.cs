/// <summary>
/// Interfaces over a web request: its proxy, headers, method and protocol version, its body stream
/// and response, plus a factory building one from a URI string.
/// </summary>
internal interface IWebRequest
{
    System.Net.IWebProxy Proxy { get; set; }

    string ContentType { get; set; }

    string Accept { get; set; }

    string Method { get; set; }

    System.Net.WebHeaderCollection Headers { get; set; }

    System.Version ProtocolVersion { get; set; }

    System.Uri RequestUri { get; }

    string UserAgent { get; set; }

    System.IO.Stream GetRequestStream();

    System.Net.WebResponse GetResponse();
}

internal interface IWebRequestFactory
{
    IWebRequest Create(string uri);
}

internal interface IRequestHandler
{
    bool handle(IWebRequest req);
}
