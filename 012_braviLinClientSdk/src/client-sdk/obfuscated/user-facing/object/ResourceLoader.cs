using braviLin.Client.Sdk.EventArgs;

using System;
using System.Net;

internal class ResourceLoader<T>
{
    private braviLin.Client.Sdk.NameEventHandler tooManyRequestsHandler;
    private braviLin.Client.Sdk.NameEventHandler forbiddenHandler;
    private braviLin.Client.Sdk.NameEventHandler notFoundHandler;
    private braviLin.Client.Sdk.EventArgs.NameEventArgs eventArgs;
    private string path = null;
    internal ResourceLoader(string path, braviLin.Client.Sdk.NameEventHandler tooManyRequests, braviLin.Client.Sdk.NameEventHandler forbidden, braviLin.Client.Sdk.NameEventHandler notFound, braviLin.Client.Sdk.EventArgs.NameEventArgs args = null)
    {
        this.path = path;
        tooManyRequestsHandler = tooManyRequests;
        forbiddenHandler = forbidden;
        notFoundHandler = notFound;
        eventArgs = args ?? new braviLin.Client.Sdk.EventArgs.NameEventArgs();
    }

    public T[] All()
    {
        return HttpClients.authHttp.get<T[]>(path);
    }

    public T Get(string name)
    {
        return Load(name, () => HttpClients.authHttp.get<T>(string.Concat(path, $"/", name)));
    }
    public byte[] Download(string name)
    {
        return Load(name, () => HttpClients.authHttp.getBytes(string.Concat(path, $"/", name, $"/download")));
    }

    void OnTooManyRequests()
    {
        tooManyRequestsHandler?.Invoke(null, eventArgs);
    }
    void OnForbidden()
    {
        forbiddenHandler?.Invoke(null, eventArgs);
    }
    void OnNotFound()
    {
        notFoundHandler?.Invoke(null, eventArgs);
    }

    TResult Load<TResult>(string name, Func<TResult> request)
    {
        eventArgs.name = name;
        try
        {
            return request();
        }
        catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound)
        {
            OnNotFound();
            return default(TResult);
        }
        catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.Forbidden)
        {
            OnForbidden();
            return default(TResult);
        }
        catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == (HttpStatusCode)429)
        {
            OnTooManyRequests();
            return default(TResult);
        }
    }
}
