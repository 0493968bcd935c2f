/*
 * Posts data under a category and returns the EcuInfo the call yields. The object overload
 * serializes data to JSON with Newtonsoft first.
 */
using Newtonsoft.Json;

namespace braviLin.Client.Sdk
{
	public class EcuInfo : SdkClass
	{
		public string category { get; set; }

		public string md5_hash { get; set; }

		internal EcuInfo()
		{
		}

		public static EcuInfo store(string category, string data)
		{
			// A null data is replaced by a StringTable string.
			object payload = new FormPayload<string, string>(category, data ?? StringTable.Get(38554));
			return HttpClients.authHttp.Post<EcuInfo>(StringTable.Get(38567), payload);
		}

		public static EcuInfo store(string category, object data)
		{
			string data2 = JsonConvert.SerializeObject(data);
			return store(category, data2);
		}
	}
}
