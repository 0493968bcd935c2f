using System;
using System.Net;

/// <summary>
/// Wraps a web request so that it can be replaced in tests.
/// </summary>
internal interface IWebRequest
{
    #region Properties

    IWebProxy Proxy { get; set; }
    string ContentType { get; set; }
    string Accept { get; set; }
    string Method { get; set; }
    WebHeaderCollection Headers { get; set; }
    Version ProtocolVersion { get; set; }
    /// <summary>
    /// There is no setter, so the target address is fixed when the factory creates the request.
    /// </summary>
    Uri RequestUri { get; }
    string UserAgent { get; set; }

    #endregion

    #region Methods

    /// <summary>
    /// Write any request body here before calling GetResponse.
    /// </summary>
    System.IO.Stream GetRequestStream();

    WebResponse GetResponse();

    #endregion
}

/// <summary>
/// Creates <see cref="IWebRequest"/> instances.
/// </summary>
internal interface IWebRequestFactory
{
    IWebRequest Create(string uri);
}
