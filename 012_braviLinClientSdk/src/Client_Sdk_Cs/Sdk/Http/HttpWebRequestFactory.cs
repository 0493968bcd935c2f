/*
 * Creates requests for a URI and wraps each HttpWebRequest behind IWebRequest.
 */
using System.Net;

internal class HttpWebRequestFactory : IWebRequestFactory
{
    public HttpWebRequestFactory() { }


    public IWebRequest Create(string uri)
    {
        HttpWebRequest request = HttpWebRequest.Create(uri) as HttpWebRequest;

        return new WebRequestWrapper(request);
    }
}
