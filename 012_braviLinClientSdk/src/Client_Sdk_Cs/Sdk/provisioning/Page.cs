/*
 * Calls two authorized endpoints: one fetches pages as a JSON array with an empty name filter, the
 * other posts a message wrapped in NameHolder and discards the reply. The private constructor
 * blocks construction from outside the class.
 */
using braviLin.Client.Sdk;

internal class Page : SdkClass
{
    public string name { get; set; }

    public static Page[] GetAvailablesWithinSession()
    {
        return ApiClient.authHttp.GetJson<Page[]>("JsonWithoutSession?namefilter=");
    }

    public static void SendWithinSession(string message)
    {
        ApiClient.authHttp.PostJson<Page>("JsonWithoutSession", new NameHolder<string>(message));
    }

    private Page()
    {
    }
}
