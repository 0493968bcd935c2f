/*
 * Holds the current device's license as returned by the "auth/me" request, with a master license,
 * slave licenses and environments nested inside. The constructor is private, so outside code can't
 * create one with new and uses GetCurrent instead.
 */
using System;
using System.Collections.Generic;
using braviLin.Client.Sdk;
using Newtonsoft.Json;
using Serilog;

internal class DeviceLicense2 : SdkClass {
	public string welsalix_type { get; set; }

	public bool @virtual { get; set; }

	public string serial_number { get; set; }

	public string device_hash { get; set; }

	/// <summary>
	/// The JSON field "name" fills this property, so renaming the property leaves the wire format
	/// unchanged.
	/// </summary>
	[JsonProperty("name")]
	public string DisplayName { get; set; }

	public string email { get; set; }

	public string license_period { get; set; }

	public string encoding_lifetime { get; set; }

	public DateTime first_contact_at { get; set; }

	public DateTime expires_at { get; set; }

	public bool expiring { get; set; }

	public DateTime created_at { get; set; }

	public DateTime? logfiles_requested_from { get; set; }

	public DateTime? logfiles_requested_to { get; set; }

	public DeviceLicense master { get; set; }

	public List<DeviceLicense> slaves { get; set; }

	public List<braviLin.Client.Sdk.Environment> environments { get; set; }

	public static DeviceLicense2 GetCurrent() {
		return ApiClient.authHttp.Get<DeviceLicense2>("auth/me");
	}

	private DeviceLicense2() {
	}
}
