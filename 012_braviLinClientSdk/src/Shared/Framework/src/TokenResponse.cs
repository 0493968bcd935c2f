/// <summary>
/// Holds an issued token: its type, lifetime, access token and refresh token.
/// </summary>
internal class TokenResponse
{
    public string token_type { get; set; }

    public int expires_in { get; set; }

    public string access_token { get; set; }

    public string refresh_token { get; set; }
}
