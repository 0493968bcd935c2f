using braviLin.Client.Sdk;

using System.Net;

internal class CreditInfo : SdkClass
{
    public int amount { get; set; }

    public static CreditInfo current()
    {
        return HttpClients.authHttp.get<CreditInfo>("v1/quotas/current");
    }
    public static CreditInfo consume(int limit = 1)
    {
        var data = new { limit = limit };
        try
        {
            return HttpClients.authHttp.post<CreditInfo>("v1/quotas/current", data);
        }
        catch (WebException)
        {
            return null;
        }
    }

    private CreditInfo() { }
}
