using System.Collections.Generic;

/// <summary>
/// The SDK's string table (ids 38538-40935). The shipped strings are lost: only the ids the code uses,
/// each value worked out from its use; the server stand-in (stubs/braviLinServer) answers to the same values.
/// </summary>
internal static partial class StringTable
{
    private static readonly Dictionary<int, string> sdkStrings = new Dictionary<int, string>
    {
        // HTTP methods
        { 39732, "GET" }, { 39728, "GET" }, { 39724, "POST" }, { 39457, "POST" },
        { 39719, "PUT" }, { 39453, "PUT" }, { 39715, "DELETE" },
        // path separator, content types, multipart framing
        { 39465, "/" }, { 39463, "/" },
        { 39708, "application/json" }, { 39448, "application/json" },
        { 39763, "----braviLin" }, { 39862, "x" }, { 39860, "multipart/form-data; boundary=" },
        { 39829, "\r\n--" }, { 39824, "--\r\n" },
        // headers: licence (base64 JSON), body MD5, hex separator, client id, authorization, user agent
        { 39821, "X-License" }, { 39932, "X-Content-MD5" }, { 39914, "-" },
        { 39444, "X-Client" }, { 39427, "welsaLix" },
        { 39406, "Authorization" }, { 39392, "Bearer " }, { 39634, "Authorization" }, { 39620, "Bearer" },
        { 39384, "braviLin-Client-Sdk/" },
        // status and error codes
        { 39228, "Down" }, { 39669, "license_expired" }, { 39652, "license_disabled" },
        // endpoints
        { 38650, "v1/protocols/" }, { 38538, "/files" }, { 38567, "v1/ecus" }, { 38554, "{}" },
        // folders, INI file and its sections
        { 38930, "braviLin" }, { 38923, "profile.ini" }, { 39039, "logs" },
        { 39034, "api" }, { 39010, "api" }, { 39006, "api" }, { 39092, "api" },
        { 39077, "yyyy-MM-dd HH:mm:ss" }, { 39057, "yyyy-MM-dd HH:mm:ss" },
        { 40827, "device" }, { 40935, "account" }, { 40634, "oauth" }, { 40265, "master" },
        { 40258, "slave:" }, { 40378, "slave:" }, { 40348, "slave:" }, { 40364, "slave" }, { 40370, "Meditag" },
        { 40105, "environment:" }, { 40091, "environment:" }, { 40186, "environment:" }, { 40077, "environment" },
        // StringCipher: length format, hex length of the base64 16-byte IV, hex prefix, base64 pattern
        { 40144, "X2" }, { 40142, "18" }, { 40139, "" }, { 40136, "^[A-Za-z0-9+/]*={0,2}$" },
        // log writer: name separator, day, roll-over stamp, purge glob; payload length format
        { 38951, "-" }, { 38949, "yyyyMMdd" }, { 38940, "HHmmss" }, { 38933, "-*" }, { 38953, "X4" }, { 39003, "X4" },
        // log templates and exception texts
        { 39691, "Request body: {Body}" }, { 39793, "Request text: {Body}" },
        { 39876, "Response body: {Body}" }, { 39305, "Error body: {Body}" },
        { 39540, "HTTP/{Version} {Method} {Uri} headers: {Headers}" },
        { 39223, "HTTP/{Version} {Code} {Description} headers: {Headers}" },
        { 39257, "HTTP/{Version} {Code} {Description} headers: {Headers} body: {Body}" },
        { 39277, "Request failed: {Status} {Message}" }, { 39489, "Unauthorized after token refresh" },
        { 39912, "Downloaded data does not match its MD5" },
        { 39367, "No service for " }, { 38981, "No identity for " },
    };
}
