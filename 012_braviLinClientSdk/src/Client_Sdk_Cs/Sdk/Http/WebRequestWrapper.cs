/*
 * Adapts HttpWebRequest to IWebRequest by forwarding every property and method to the wrapped
 * request, so callers code against the interface. RequestUri is read-only. All other properties
 * pass both get and set through unchanged.
 */
using System;
using System.IO;
using System.Net;

internal class WebRequestWrapper : IWebRequest
{
    private HttpWebRequest request_;

    public WebRequestWrapper(HttpWebRequest req)
    {
        request_ = req;
    }

    public IWebProxy Proxy { get { return request_.Proxy; } set { request_.Proxy = value; } }
    public string ContentType { get { return request_.ContentType; } set { request_.ContentType = value; } }
    public string Accept { get { return request_.Accept; } set { request_.Accept = value; } }
    public string Method { get { return request_.Method; } set { request_.Method = value; } }
    public WebHeaderCollection Headers { get { return request_.Headers; } set { request_.Headers = value; } }
    public Version ProtocolVersion { get { return request_.ProtocolVersion; } set { request_.ProtocolVersion = value; } }
    public Uri RequestUri { get { return this.request_.RequestUri; } }
    public string UserAgent { get { return this.request_.UserAgent; } set { this.request_.UserAgent = value; } }
    /// <summary>
    /// Each call goes straight to the underlying request. For POST or PUT, the request must have
    /// its method and content type set before this is called.
    /// </summary>
    public Stream GetRequestStream() { return request_.GetRequestStream(); }
    /// <summary>
    /// HttpWebRequest throws WebException for error status codes, and the wrapper passes it on.
    /// </summary>
    public WebResponse GetResponse() { return request_.GetResponse(); }
}
