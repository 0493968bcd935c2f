/*
 * Request handler that sets the user agent to a table prefix plus the SDK version, never
 * rejecting.
 */
using Serilog;
using braviLin.Client.Sdk;

internal class UserAgentHandler : IRequestHandler
{
	internal UserAgentHandler ()
	{
	}

	public bool handle(IWebRequest req)
	{
		req.UserAgent = StringTable.Get(39338) + SdkClass.sdk_version;
		return true;
	}
}
