/*
 * Represents a device license record that code outside this class obtains only through current().
 * current() asks HttpClients.authHttp.Get for a DeviceLicense at a path read from StringTable.
 */
using System;
using System.Collections.Generic;

internal class DeviceLicense : braviLin.Client.Sdk.SdkClass
{
	public string welsalix_type { get; set; }

	public bool @virtual { get; set; }

	public string serial_number { get; set; }

	public string device_hash { get; set; }

	public string name { get; set; }

	public string email { get; set; }

	public string license_period { get; set; }

	public string encoding_lifetime { get; set; }

	public DateTime first_contact_at { get; set; }

	public DateTime expires_at { get; set; }

	public bool expiring { get; set; }

	public DateTime created_at { get; set; }

	/// <summary>
	/// Unlike the DateTime properties above, which read as DateTime.MinValue when never set, these
	/// two can be null.
	/// </summary>
	public DateTime? logfiles_requested_from { get; set; }

	public DateTime? logfiles_requested_to { get; set; }

	public LicenseDetails master { get; set; }

	public List<LicenseDetails> slaves { get; set; }

	public List<braviLin.Client.Sdk.Environment> environments { get; set; }

	/// <summary>
	/// Every call sends a new request; nothing is cached here.
	/// </summary>
	public static DeviceLicense current()
	{
		return HttpClients.authHttp.Get<DeviceLicense>(StringTable.Get(38642));
	}

	/// <summary>
	/// Private, so code outside this class cannot create an instance with new.
	/// </summary>
	private DeviceLicense()
	{
	}
}
