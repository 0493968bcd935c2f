/*
 * Request handler that rejects the request and raises the authentication-required event when the
 * profile is unauthenticated. Otherwise it adds a header carrying the stored access token.
 */
using braviLin.Client.Sdk;

internal class AuthorizationHandler : IRequestHandler
{
	public AuthorizationHandler()
	{
	}
	public bool handle(IWebRequest req)
	{
		if (Profile.authenticated == false) {
			Profile.RaiseAuthenticationRequired ();
			return false;
		}
		req.Headers.Add (StringTable.Get(39324), StringTable.Get(39330) + AppPaths.tokenUnion.access_token);
		return true;
	}
}
