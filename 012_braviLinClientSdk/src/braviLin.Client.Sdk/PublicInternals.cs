/*
 * Builds, sends and decodes HTTP requests for the SDK. A RequestBuilder collects a verb, a
 * relative URL and a JSON, text or multipart body through chained calls. CreateRequest joins the
 * URL to the base address, sets default headers and runs each IRequestHandler, and any handler can
 * cancel the request. Execute passes the request to RequestExecutor, which retries once after a
 * successful token refresh on a 401 and turns other failures into exceptions. The stored response
 * is then read once, through GetResult or an implicit conversion, and either may add a license to
 * Profile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using braviLin.Client.Sdk;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;

internal class RequestBuilder
{
    /// <summary>
    /// Verb used when no verb helper is called; each helper goes through WithMethod, which
    /// overwrites it.
    /// </summary>
    private string method = StringTable.Get(39732);
    private string url = null;
    /// <summary>
    /// Stays null when no body helper supplied content; SendRequest then writes nothing and Execute
    /// passes null to the executor.
    /// </summary>
    private MemoryStream body = null;
    private string requestContentType = null;
    /// <summary>
    /// Created lazily by InitBody; a non-null value also tells EndInit to write the closing marker.
    /// </summary>
    private string boundary = null;
    private string baseUrl = null;

    private List<IRequestHandler> interceptors = null;
    private RequestExecutor executor = null;

    /// <summary>
    /// Set by Execute; GetResult and the byte and string conversions read and close it, so only one
    /// of them can consume a given response.
    /// </summary>
    private HttpWebResponse response = null;


    /// <summary>
    /// 初始化工厂实例
    /// </summary>
    /// <param name="doNetworkCheck">是否开启网络环境检测，默认开启</param>
    public RequestBuilder(List<IRequestHandler> interceptors, string BASE_URL, bool doNetworkCheck = true)
    {
        this.interceptors = interceptors;
        this.baseUrl = BASE_URL;
        // The network-check flag is used only by the executor, when a WebException carries no HTTP
        // status.
        this.executor = new RequestExecutor(doNetworkCheck);
    }

    public RequestBuilder Get()
    {
        return WithMethod(StringTable.Get(39728));
    }

    public RequestBuilder Post()
    {
        return WithMethod(StringTable.Get(39724));
    }

    public RequestBuilder Put()
    {
        return WithMethod(StringTable.Get(39719));
    }

    public RequestBuilder Delete()
    {
        return WithMethod(StringTable.Get(39715));
    }

    public RequestBuilder WithMethod(string method)
    {
        this.method = method;
        return this;
    }

    public RequestBuilder WithUrl(string url)
    {
        this.url = url;
        return this;
    }

    /// <summary>
    /// The content type is set even when json is null, but the body then stays unset.
    /// JObject.FromObject requires the value to serialize to a JSON object.
    /// </summary>
    public RequestBuilder WithJsonBody(object json)
    {
        requestContentType = StringTable.Get(39708);

        if (json != null)
        {
            JObject jsonObj = JObject.FromObject(json);
            body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(jsonObj.ToString()));

            Log.Information(StringTable.Get(39691), jsonObj.ToString());
        }
        return this;
    }

    public RequestBuilder WithTextBody(string rawBody, string contentType = "application/octet-stream")
    {
        requestContentType = contentType;

        if(rawBody != null)
        {
            this.body = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(rawBody));
            // Only the first 100 characters are logged: a 250-character body logs 100 characters,
            // and a 40-character body logs all 40.
            Log.Information(StringTable.Get(39793), rawBody.Substring(0, Math.Min(100, rawBody.Length)));
        }
        return this;
    }

    /// <summary>
    /// Each item is serialized with the shared boundary and appended. Repeated calls write to the
    /// same stream because InitBody creates it only once.
    /// </summary>
    public RequestBuilder WithFiles(FormParameter[] values)
    {
        this.InitBody();

        foreach (FormParameter o in values)
        {
            byte[] buffer = o.ToMultipartBytes(boundary);
            body.Write(buffer, 0, buffer.Length);
        }
        return this;
    }

    public RequestBuilder WithFields(MultipartFile[] values)
    {
        this.InitBody();

        foreach (MultipartFile o in values)
        {
            byte[] buffer = o.ToMultipartBytes(boundary);
            body.Write(buffer, 0, buffer.Length);
        }
        return this;
    }

    private void InitBody()
    {
        if (boundary == null)
        {
            // The boundary is a table prefix plus the current tick count, and the multipart
            // content type embeds that same boundary, so both are set together.
            boundary = StringTable.Get(39763) + DateTime.Now.Ticks.ToString(StringTable.Get(39862));
            requestContentType = StringTable.Get(39860) + boundary;

            body = new MemoryStream();
        }
    }

    /// <summary>
    /// Runs just before the body is copied into the request, after all parts have been written.
    /// </summary>
    private void EndInit()
    {
        if (boundary != null)
        {
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(StringTable.Get(39829) + boundary + StringTable.Get(39824));
            body.Write(bytes, 0, bytes.Length);
        }
    }

    public IWebRequest SendRequest()
    {
        // CreateRequest returns null when a handler rejects the request; nothing is written and
        // that null reaches the caller.
        IWebRequest req = CreateRequest(method, url, requestContentType);
        if(req != null && body != null)
        {
            EndInit();

            Stream reqBody = req.GetRequestStream();
            byte[] bytes = body.ToArray();
            reqBody.Write(bytes, 0, bytes.Length);
            reqBody.Flush();
            reqBody.Close();
        }
        return req;
    }

    /// <summary>
    /// Sends once, then gives the executor the body bytes, which only its network check uses.
    /// SendRequest itself is passed as the rebuild delegate, so a retry after a token refresh
    /// builds and writes a new request.
    /// </summary>
    public RequestBuilder Execute()
    {
        IWebRequest req = SendRequest();
        response = executor.Invoke(req, body != null ? body.ToArray() : null, SendRequest);
        return this;
    }

    public T ExecuteAs<T>()
    {
        return Execute().GetResult<T>();
    }

    /// <summary>
    /// Returns the raw response without reading or closing it, so closing it is left to the caller.
    /// </summary>
    public static implicit operator HttpWebResponse(RequestBuilder factory)
    {
        return factory.response;
    }

    public static implicit operator Byte[] (RequestBuilder factory)
    {
        if (factory.response == null)
            return null;

        // A header may carry a base64-encoded JSON license; if it deserializes to a
        // DeviceLicense2, the license is added to Profile before the body is read.
        string licenseCipher = factory.response.Headers[StringTable.Get(39821)];
        if(licenseCipher != null)
        {
            byte[] cipherBytes = System.Convert.FromBase64String(licenseCipher);
            string json = System.Text.Encoding.UTF8.GetString(cipherBytes);
            DeviceLicense2 license = JsonConvert.DeserializeObject<DeviceLicense2>(json);
            if(license != null)
            {
                Profile.AppendProfile(license);
            }
        }
        byte[] responseBytes = ToBytes(factory.response);
        // The expected hash is read before Close, while the response is still open.
        string bodyHash = factory.response.Headers[StringTable.Get(39932)];
        factory.response.Close();

        if(bodyHash != null)
        {
            byte[] bytes = System.Security.Cryptography.MD5.Create().ComputeHash(responseBytes);
            // BitConverter.ToString yields uppercase hex pairs joined by hyphens, such as 0A-1B.
            // The result is stripped of the table string and lowercased, then compared exactly
            // with the header, and any mismatch throws.
            string hash = System.BitConverter.ToString(bytes).Replace(StringTable.Get(39914), "").ToLower();
            if (hash != bodyHash)
            {
                throw new Exception(StringTable.Get(39912));
            }
        }
        return responseBytes;
    }

    public static implicit operator String (RequestBuilder factory)
    {
        if (factory.response == null)
            return null;

        string str = factory.ToString(factory.response);
        factory.response.Close();
        return str;
    }

    private static Byte[] ToBytes(HttpWebResponse response)
    {
        MemoryStream responseBody = new MemoryStream();

        // Reads in chunks of 1,048,576 bytes until Read returns 0. Only the bytes actually read
        // are copied, so a short last chunk adds no stale data.
        byte[] buffer = new byte[1024 * 1024];
        int read = 0;
        
        Stream st = response.GetResponseStream(); 
        while ((read = st.Read(buffer, 0, 1024 * 1024)) != 0)
        {
            responseBody.Write(buffer, 0, read);
        }

        // MemoryStream.ToArray still works after Close, so the collected bytes are returned.
        responseBody.Close();

        return responseBody.ToArray();
    }

    public T GetResult<T>()
    {
        if (response == null)
            return default(T);

        string stringResult = ToString(response);
        response.Close();

        // The body is first parsed as the envelope. A license inside the envelope takes
        // precedence; otherwise a DeviceLicense2 result is itself added to Profile.
        ApiResponse<T> parsed = JsonConvert.DeserializeObject<ApiResponse<T>>(stringResult);

        if(parsed != null && parsed.data != null)
        {
            if (parsed.license != null)
            {
                Profile.AppendProfile(parsed.license);
            }else if(typeof(T) == typeof(DeviceLicense2))
            {
                Profile.AppendProfile(parsed.data as DeviceLicense2);
            }
            return parsed.data;
        }
        // When the envelope has no data, the same text is parsed again directly as T.
        return JsonConvert.DeserializeObject<T>(stringResult);
    }

    private string ToString(HttpWebResponse response)
    {
        if (response == null)
            return null;

        StreamReader reader = new StreamReader(response.GetResponseStream()); 
        string str = reader.ReadToEnd();
        reader.Close();

        Log.Information(StringTable.Get(39876), str);

        return str;
    }

    private IWebRequest CreateRequest(String method, String url, String contentType = null)
    {
        string requestUri = baseUrl;

        // A url starting with the table prefix is appended as is; any other url gets a separator
        // inserted first. Trailing '/' characters of the base are trimmed beforehand, so a base of
        // "srv//" becomes "srv".
        if (url.StartsWith(StringTable.Get(39465)))
        {
            requestUri = requestUri.TrimEnd('/') + url;
        }else
        {
            requestUri = requestUri.TrimEnd('/') + StringTable.Get(39463) + url;
        }


        // httpClient is public and static, so replacing it affects every builder. If it is set to
        // null, this line recreates a HttpWebRequestFactory.
        if(httpClient == null)
        {
            httpClient = new HttpWebRequestFactory();
        }

        IWebRequest request = httpClient.Create(requestUri);
        request.Proxy = null;

        // The content type is applied only for two table-defined verbs; for any other verb it is
        // not set.
        if(method == StringTable.Get(39457) || method == StringTable.Get(39453))
            request.ContentType = contentType;

        request.Accept = StringTable.Get(39448);
        request.Method = method;
        request.Headers.Add(StringTable.Get(39444), StringTable.Get(39427));

        // Handlers run after the default headers have been set. A false from any handler makes the
        // whole send yield null.
        if (!InvokeRequestInterceptors(request))
            return null;

        Log.Information(StringTable.Get(39540), request.ProtocolVersion, request.Method, request.RequestUri, String.Join(", ", request.Headers.AllKeys));

        return request;
    }

    /// <summary>
    /// Handlers run in list order and stop at the first false; a null list accepts every request.
    /// </summary>
    private Boolean InvokeRequestInterceptors(IWebRequest req)
    {
        if(interceptors != null)
        {
            foreach(IRequestHandler interceptor in interceptors)
            {
                bool handled = interceptor.handle(req);
                if (!handled)
                    return false;
            }
        }

        return true;
    }

    public static IWebRequestFactory httpClient = new HttpWebRequestFactory();
}

internal class RequestExecutor
{
    private bool doNetworkCheck = true;
    public RequestExecutor(bool doNetworkCheck = true)
    {
        this.doNetworkCheck = doNetworkCheck;
    }

    /// <summary>
    /// Returns null for a null request, an unrecoverable 401 or a failed token refresh; other
    /// failures throw. The loop runs at most twice, because a second 401 arrives with retrying
    /// already set.
    /// </summary>
    public HttpWebResponse Invoke(IWebRequest req, Byte[] body = null, Func<IWebRequest> rebuild = null)
    {
        if (req == null)
            return null;

        bool retrying = false;
        do
        {
            try
            {
                return GetResponse(req);    //正常的请求最终走这里
            }
            catch (WebException webEx) when (webEx.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)webEx.Response).StatusCode == HttpStatusCode.Unauthorized)
            {
                if (retrying)
                {
                    Log.Error(StringTable.Get(39489));
                    return null;
                }

                // The 401 body is parsed to check for two table-defined error codes. Both drop the
                // stored profiles, and the second also passes its description.
                ErrorResponse issue = CatchError<ErrorResponse>(webEx);

                if (issue?.error == StringTable.Get(39669))
                {
                    Profile.DropAll();
                    return null;
                }
                else if(issue?.error == StringTable.Get(39652))
                {
                    Profile.DropAll(issue.error_description);
                    return null;
                }
                else if (!(req.Headers.Get(StringTable.Get(39634)) is String authHeader
                    && authHeader.StartsWith(StringTable.Get(39620))))
                {
                    // Reached when the request has no authorization header with the table prefix,
                    // so no token refresh is attempted.
                    return null;
                }

                if (Profile.RefreshToken())
                {
                    //刷新成功的状态下，retry一次
                    retrying = true;
                    // rebuild reruns CreateRequest and its handlers, so the next attempt uses a
                    // freshly created request. A null from rebuild keeps the old request.
                    req = rebuild?.Invoke() ?? req;

                }
                else
                {
                    //刷新token失败的情况下
                    Profile.ClearSession();
                    return null;
                } 
            }
            catch (WebException webEx)
            {
                // Reading the body here also logs it; it is parsed further down.
                String errorBody = HandleWebException(webEx);

                if (doNetworkCheck)
                {
                    string reqBody = null;
                    if(body != null)
                    {
                        reqBody = System.Text.Encoding.UTF8.GetString(body);
                    }

                    // Only failures without an HTTP status go to the platform check, together with
                    // the request body decoded as UTF-8. One table-defined result aborts with
                    // PlatformDownException.
                    if (webEx.Status != WebExceptionStatus.ProtocolError && Platform.CheckNetwork(webEx, req, reqBody) == StringTable.Get(39228))
                    {   //由业务判断, 平台服务器宕机报错
                        //抛出堡垒异常，中断业务继续进行
                        throw new PlatformDownException();
                    }
                }

                ErrorResponse ex = null;
                try
                {
                    // A malformed error body is ignored, and the original exception message is
                    // used.
                    ex = errorBody != null ? JsonConvert.DeserializeObject<ErrorResponse>(errorBody) : null;
                }
                catch (JsonException)
                {
                }
                // Rethrows with the server's message when one was parsed, keeping the original
                // exception as inner along with its status and response.
                throw new WebException(ex != null ? ex.message : webEx.Message, webEx, webEx.Status, webEx.Response);
            }
        } while (retrying);

        return null;
    }

    private HttpWebResponse GetResponse(IWebRequest req)
    {
        HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

        Log.Information(StringTable.Get(39223), resp.ProtocolVersion, (int)resp.StatusCode, resp.StatusDescription, resp.Headers.ToString());

        return resp;
    }

    private T CatchError<T>(WebException webEx)
    {
        string body = HandleWebException(webEx);
        return JsonConvert.DeserializeObject<T>(body);
    }

    /// <summary>
    /// Logs the failure and, when a response exists, reads and logs its body; otherwise returns
    /// null.
    /// </summary>
    private String HandleWebException(WebException webEx)
    {
        Log.Error(webEx, StringTable.Get(39277), webEx.Status, webEx.Message);

        string str = null;

        if (webEx.Response != null)
        {
            HttpWebResponse resp = (HttpWebResponse)webEx.Response;
            str = ToString(resp);
            Log.Error(StringTable.Get(39257), resp.ProtocolVersion, (int)resp.StatusCode, resp.StatusDescription, resp.Headers.ToString(), str);
        }

        return str;
    }

    private string ToString(HttpWebResponse response)
    {
        if (response == null)
            return null;

        StreamReader reader = new StreamReader(response.GetResponseStream());
        string str = reader.ReadToEnd();
        reader.Close();

        Log.Information(StringTable.Get(39305), str);

        return str;
    }
}

internal class AuthorizationHandler : IRequestHandler
{
    public bool handle(IWebRequest req)
    {
        // An unauthenticated profile clears the session and vetoes the request, so CreateRequest
        // returns null and nothing is sent.
        if (!Profile.authenticated)
        {
            Profile.ClearSession();
            return false;
        }
        // The header value is a table prefix followed by the access token as it stands when the
        // request is created.
        req.Headers.Add(StringTable.Get(39406), StringTable.Get(39392) + AppConfig.OAuthSession.access_token);
        return true;
    }
}

internal class UserAgentHandler : IRequestHandler
{
    internal UserAgentHandler()
    {

    }

    public bool handle(IWebRequest req)
    {
        // Always accepts the request; it only sets the user agent from a table prefix and the SDK
        // version.
        req.UserAgent = StringTable.Get(39384) + SdkClass.sdk_version;
        return true;
    }
}

internal class ServiceBase<T>
{
    /// <summary>
    /// Always throws, naming the type argument; instances come only from derived constructors.
    /// </summary>
    public static ServiceBase<T> Create()
    {
        throw new Exception(StringTable.Get(39367) + typeof(T).ToString());
    }
    protected readonly String result = null;
    protected ServiceBase(String result)
    {
        this.result = result;
    }
}

/// <summary>
/// When data is null, GetResult falls back to parsing the whole body as T.
/// </summary>
internal class ApiResponse<T>
{
    public T data { get; set; }
    public DeviceLicense2 license { get; set; }
}

/// <summary>
/// Invoke reads error and error_description for 401 handling and message for rethrown exceptions.
/// </summary>
internal class ErrorResponse
{
    public String error { get; set; }
    public String error_description { get; set; }
    public String hint { get; set; }
    public String message { get; set; }
}
