/// <summary>
/// Data-only types with no behavior: an envelope pairing a payload of any type with a
/// DeviceLicense, token request and response fields, a command result, license details, and two
/// types with no members.
/// </summary>
internal class LicenseEnvelope<T>
{
    public T data { get; set; }
    public DeviceLicense license { get; set; }
}

internal class TokenRequest
{
    public string grant_type { get; set; }
    public int id { get; set; }
    public string secret { get; set; }
    public string scope { get; set; }
    public string provider { get; set; }
    public string otp { get; set; }
}

internal class TokenResponse
{
    public string token_type { get; set; }
    public int expires_in { get; set; }
    public string access_token { get; set; }
    public string refresh_token { get; set; }
}

internal class CommandResponse
{
    public string command { get; set; }
    public string[] parameters { get; set; }
    public System.DateTime timestamp { get; set; }
    public string status { get; set; }
    public string result { get; set; }
    public string errcode { get; set; }
    public string errmsg { get; set; }
}

internal class LicenseDetails
{
    /// <summary>
    /// The @ prefix escapes the C# keyword, so the property's name is virtual.
    /// </summary>
    public bool @virtual { get; set; }
    public string welsalix_type { get; set; }
    public string serial_number { get; set; }
    public string device_hash { get; set; }
    public string name { get; set; }
    public string email { get; set; }
    public string license_period { get; set; }
    public string encoding_lifetime { get; set; }
    /// <summary>
    /// These two dates are nullable, so absent values stay null, whereas created_at defaults to
    /// DateTime.MinValue.
    /// </summary>
    public System.Nullable<System.DateTime> first_contact_at { get; set; }
    public System.Nullable<System.DateTime> expires_at { get; set; }
    public bool expiring { get; set; }
    public System.DateTime created_at { get; set; }
}

internal class EmptyRecord
{
}

internal class EmptyHolder
{
}
