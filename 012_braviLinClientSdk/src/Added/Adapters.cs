// The Gen A names the SDK's public classes use for the Gen B plumbing that is built.
global using HttpClients = ApiClient;
global using FormFile = FormParameter;
global using FormField = MultipartFile;

using System;
using braviLin.Client.Sdk;

/// <summary>Gen A request calls over ApiClient.</summary>
internal static class ApiClientCalls
{
    public static T Get<T>(this ApiClient client, string slug) { return client.GetJson<T>(slug); }
    public static T get<T>(this ApiClient client, string slug) { return client.GetJson<T>(slug); }
    public static T Post<T>(this ApiClient client, string slug, object body) { return client.PostJson<T>(slug, body); }
    public static T post<T>(this ApiClient client, string slug, object body) { return client.PostJson<T>(slug, body); }
    public static byte[] getBytes(this ApiClient client, string slug) { return client.GetBytes(slug); }
    public static T post<T>(this ApiClient client, string slug, FormParameter[] variables, MultipartFile[] data)
    {
        return client.PostMultipartJson<T>(slug, variables, data);
    }
}

/// <summary>Gen A name of the licence store (AppConfig).</summary>
internal class AppPaths
{
    internal static string url { get { return AppConfig.ApiUrl; } set { AppConfig.ApiUrl = value; } }
    internal static string status_url { get { return AppConfig.status_url; } set { AppConfig.status_url = value; } }
    internal static string environment { get { return AppConfig.environment; } set { AppConfig.environment = value; } }
    internal static string welsaLixFolder { get { return AppConfig.welsaLixFolder; } }
    internal static string logsFolder { get { return AppConfig.logsFolder; } }

    internal static void Reset() { AppConfig.ClearIniStorage(); }
    internal static void Persist() { AppConfig.Save(); }
    internal static void Apply(DeviceLicense2 license) { AppConfig.ApplyProfile(license); }

    internal class Token : AppConfig.OAuthSession { }
    internal class Device : AppConfig.DeviceInfo { }
    internal class current : AppConfig.DeviceInfo { }
    internal class Master : AppConfig.MasterDevice
    {
        public static string name { get { return Name; } }
    }
    internal class License : AppConfig.AccountInfo
    {
        public static string name { get { return Name; } }
    }
    internal class Environments
    {
        public static braviLin.Client.Sdk.Environment[] All() { return AppConfig.EnvironmentEntry.get(); }
    }
    internal class Slaves
    {
        public static IDevice[] All() { return AppConfig.DeviceEntry.get(); }
    }
}

/// <summary>Gen A name of the log upload (LogFile.load).</summary>
internal static class LogService
{
    public static void Cleanup(DateTime from, DateTime? to) { LogFile.load(from, to); }
}

/// <summary>Multipart-free payload of EcuInfo.store.</summary>
internal class FormPayload<A, B>
{
    public A category { get; set; }
    public B data { get; set; }
    public FormPayload(A category, B data) { this.category = category; this.data = data; }
}

/// <summary>Body of Page.SendWithinSession.</summary>
internal class NameHolder<A>
{
    public A name { get; set; }
    public NameHolder(A name) { this.name = name; }
}

namespace braviLin.Client.Sdk.Logging
{
    /// <summary>Answer to a log file upload.</summary>
    internal class UploadedLogfile
    {
        public string filename { get; set; }
    }

    /// <summary>Body of the Logfiles/Loaded call: the range asked for and the files found.</summary>
    internal class LogRange<A, B, C>
    {
        public A from { get; set; }
        public B to { get; set; }
        public C filenames { get; set; }
        public LogRange(A from, B to, C filenames) { this.from = from; this.to = to; this.filenames = filenames; }
    }
}
