/*
 * Holds one device license record: device identity, owner name and email, period and lifetime
 * strings, nullable first-contact and expiry times, and an expiring flag.
 */
using System;
using Newtonsoft.Json;

internal class DeviceLicense
{
    /// <summary>
    /// The @ prefix lets the keyword virtual serve as the property name.
    /// </summary>
    public bool @virtual { get; set; }

    public string welsalix_type { get; set; }

    public string serial_number { get; set; }

    public string device_hash { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; }

    public string email { get; set; }

    public string license_period { get; set; }

    public string encoding_lifetime { get; set; }

    public DateTime? first_contact_at { get; set; }

    public DateTime? expires_at { get; set; }

    public bool expiring { get; set; }

    public DateTime created_at { get; set; }
}
