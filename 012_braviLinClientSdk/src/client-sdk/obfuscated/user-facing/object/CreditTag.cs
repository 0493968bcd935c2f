using braviLin.Client.Sdk;


internal class CreditTag : SdkClass
{
    public string name { get; set; }

    public static CreditTag[] GetAll()
    {
        return HttpClients.authHttp.get<CreditTag[]>("v1/softwares");
    }

	public static void Create(string name)
	{
		HttpClients.authHttp.post<CreditTag> ("v1/softwares", new {
			name = name
		});
	}

	private CreditTag() { }
}
