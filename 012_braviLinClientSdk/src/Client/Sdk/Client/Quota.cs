/*
 * Reads the available license amount, or posts a request for licenses and returns the granted
 * Quota.
 */
using System.Net;
using braviLin.Client.Sdk;
using Newtonsoft.Json;

internal class Quota : SdkClass {
	public int amount { get; set; }

	public static Quota GetAvailable() {
		return ApiClient.authHttp.Get<Quota>("license/available");
	}

	public static Quota TryLicense(int amount = 1) {
		object obj = new { amount = amount };
		// Any WebException becomes null, so a null result doesn't show why the request failed.
		try { return ApiClient.authHttp.Post<Quota>("license/try", obj); }catch (WebException) {
			return null;
		}
	}

	private Quota() {
	}
}
