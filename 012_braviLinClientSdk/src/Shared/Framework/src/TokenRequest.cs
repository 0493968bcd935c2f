/*
 * Carries the login fields for a token request; ClientId and Otp are serialized under the JSON
 * keys id and otp.
 */
using Newtonsoft.Json;

/// <summary>
/// User login class
/// </summary>
internal class TokenRequest
{
    public string grant_type { get; set; }

    [JsonProperty("id")]
    public int ClientId { get; set; }

    public string secret { get; set; }

    public string scope { get; set; }

    public string provider { get; set; }

    [JsonProperty("otp")]
    public string Otp { get; set; }
}
