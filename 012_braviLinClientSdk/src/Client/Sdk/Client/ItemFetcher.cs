/*
 * Fetches items of type T under one API path: the full list, one item at path/id, or its raw bytes
 * at path/id/data. Single-item reads go through Execute, which turns HTTP 404, 403 and 429
 * responses into a call to the matching handler plus a default result. So callers get null for
 * reference types instead of an exception. One shared args object carries the requested id to
 * those handlers.
 */
using System;
using System.Net;
using braviLin.Client.Sdk;
using braviLin.Client.Sdk.EventArgs;

internal class ItemFetcher<T> {
	private NameEventHandler rateLimitedHandler;
	private NameEventHandler forbiddenHandler;
	private NameEventHandler notFoundHandler;
	private NameEventArgs eventArgs;
	private string path = null;

	internal ItemFetcher(string path, NameEventHandler onRateLimited, NameEventHandler onForbidden, NameEventHandler onNotFound, NameEventArgs args = null) {
		this.path = path;
		rateLimitedHandler = onRateLimited;
		forbiddenHandler = onForbidden;
		notFoundHandler = onNotFound;
		eventArgs = args ?? new NameEventArgs();
	}

	/// <summary>
	/// This request isn't wrapped by Execute, so every error here reaches the caller as an
	/// exception.
	/// </summary>
	public T[] GetAll() {
		return ApiClient.authHttp.Get<T[]>(path);
	}

	public T Get(string id) {
		return Execute<T>(id, () => ApiClient.authHttp.Get<T>(path + "/" + id));
	}

	public byte[] GetData(string id) {
		return Execute(id, () => ApiClient.authHttp.GetBytes(path + "/" + id + "/data"));
	}

	private void OnRateLimited() {
		rateLimitedHandler?.Invoke(null, eventArgs);
	}

	private void OnForbidden() {
		forbiddenHandler?.Invoke(null, eventArgs);
	}

	private void OnNotFound() {
		notFoundHandler?.Invoke(null, eventArgs);
	}

	private TResult Execute<TResult>(string name, Func<TResult> request) {
		// The same args instance is reused, and its name is overwritten on each call.
		eventArgs.name = name;
		// Only these three statuses are caught, so other WebExceptions and other errors still
		// propagate, and handlers get a null sender.
		try { return request(); } catch (WebException ex) when (ex.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex.Response).StatusCode == HttpStatusCode.NotFound) {
			OnNotFound();
			return default(TResult);
		}catch (WebException ex2) when (ex2.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex2.Response).StatusCode == HttpStatusCode.Forbidden) {
			OnForbidden();
			return default(TResult);
		}catch (WebException ex3) when (ex3.Status == WebExceptionStatus.ProtocolError && ((HttpWebResponse)ex3.Response).StatusCode == (HttpStatusCode)429) {
			OnRateLimited();
			return default(TResult);
		}
	}
}
