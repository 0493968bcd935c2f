/*
 * Sends REST calls to configured base URLs through three shared clients, each created on first
 * access and kept for later calls: a public client, an authorized client that adds
 * AuthorizationHandler, and a status client that uses AppConfig.status_url and passes false for
 * throwsExceptions. Every call method builds a fresh RequestBuilder from the instance's handlers,
 * URL and flag, then chains slug, HTTP method and body before executing. The static constructor
 * sets process-wide ServicePointManager options before any instance exists.
 */
using System.Collections.Generic;
using System.Net;

internal class ApiClient
{
    private static ApiClient publicHttpField = null;
    public static ApiClient publicHttp { get {
            if (publicHttpField == null)
            {
                publicHttpField = new ApiClient(new List<IRequestHandler>() { new UserAgentHandler() }, AppConfig.ApiUrl);
            }
            return publicHttpField; } }

    private static ApiClient authHttpField = null;
    public static ApiClient authHttp { get {
            if (authHttpField == null)
            {
                authHttpField = new ApiClient(new List<IRequestHandler>() { new UserAgentHandler(), new AuthorizationHandler() }, AppConfig.ApiUrl);
            }
            return authHttpField; } }
    private static ApiClient statusHttpField = null;
    public static ApiClient statusHttp { get {
            if (statusHttpField == null)
            {
                statusHttpField = new ApiClient(new List<IRequestHandler>() { new UserAgentHandler() }, AppConfig.status_url, false);
            }
            return statusHttpField; } }

    /// <summary>
    /// Runs once, before the first static property is read. It turns off waiting for a 100-Continue
    /// reply before sending a body, and caps new service points at 4 concurrent connections per
    /// endpoint.
    /// </summary>
    static ApiClient() {
        ServicePointManager.Expect100Continue = false;
        ServicePointManager.DefaultConnectionLimit = 4;
    }

    private string url = null;
    /// <summary>
    /// Handlers are shared by reference with every RequestBuilder this instance creates.
    /// </summary>
    private List<IRequestHandler> authenticators = null;

    private bool throwsExceptions = true;

    private ApiClient(List<IRequestHandler> authenticators_, string url_, bool throwsExceptions_ = true)
    {
        url = url_;
        authenticators = authenticators_;
        throwsExceptions = throwsExceptions_;
    }

    /// <summary>
    /// A new builder per call keeps URL, method and body from one request out of the next.
    /// </summary>
    private RequestBuilder prepareRequest()
    {
        return new RequestBuilder(authenticators, url, throwsExceptions);
    }

    /// <summary>
    /// Execute returns object, which is cast here to the type each method expects.
    /// </summary>
    public byte[] GetBytes(string slug)
    {
        return (byte[])prepareRequest().WithUrl(slug).Get().Execute();
    }
    public void PutText(string slug, string text)
    {
        HttpWebResponse response = (HttpWebResponse)prepareRequest().WithUrl(slug).Put().WithTextBody(text, "").Execute();
        // Closing the response frees its connection, which matters with only 4 connections allowed
        // per endpoint.
        response.Close();

    }
    public T GetJson<T>(string slug)
    {
        return prepareRequest().WithUrl(slug).Get().ExecuteAs<T>();
    }
    public T PostJson<T>(string slug, object body)
    {
        return prepareRequest().WithUrl(slug).Post().WithJsonBody(body).ExecuteAs<T>();
    }
    /// <summary>
    /// Non-generic overload: returns the raw result as a string instead of deserializing it.
    /// </summary>
    public string PostJson(string slug, object body)
    {
        return (string)prepareRequest().WithUrl(slug).Post().WithJsonBody(body).Execute();
    }

    public T PostMultipartJson<T>(string slug, FormParameter[] variables)
    {
        return prepareRequest().WithUrl(slug).Post().WithFiles(variables).ExecuteAs<T>();
    }

    public T PostMultipartJson<T>(string slug, FormParameter[] variables, MultipartFile[] data)
    {
        return prepareRequest().WithUrl(slug).Post().WithFiles(variables).WithFields(data).ExecuteAs<T>();
    }


    public T PostMultipartJson<T>(string slug, MultipartFile[] data)
    {
        return prepareRequest().WithUrl(slug).Post().WithFields(data).ExecuteAs<T>();
    }

}
