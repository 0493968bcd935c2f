/*
 * Keeps the client's settings in one INI document under the user's local application data folder,
 * in a subfolder per environment when one is set. The document is read once, through StringCipher,
 * on first access and then cached in a static field. Every typed property reads or writes that
 * cached copy, and nothing reaches disk until Save runs. Nested classes map groups of keys to
 * sections: fixed sections for the device, account, master device and OAuth session, and one
 * section per slave device or environment, named by a prefix plus a serial number or a name.
 * ApplyProfile copies a DeviceLicense2 into these sections and then saves.
 */
using IniParser;
using IniParser.Model;
using IniParser.Parser;
using System;
using System.IO;
using System.Linq;

using ns = braviLin.Client.Sdk;

internal class AppConfig
{
    /// <summary>
    /// When set, selects a subfolder of the base folder, so each environment gets its own INI file;
    /// null keeps the file in the base folder.
    /// </summary>
    internal static string environment { get; set; }
    internal static string welsaLixFolder
    {
        get
        {
            // Each read of this property creates any missing folder, so callers that only want the
            // path still create the folders on disk.
            string welsalix = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.Get(38930));
            if (!Directory.Exists(welsalix))
            {
                Directory.CreateDirectory(welsalix);
            }
            // The environment subfolder is nested one level below the base folder and created on
            // demand in the same way.
            if (environment is not null)
            {
                welsalix = Path.Combine(welsalix, environment);
                if (!Directory.Exists(welsalix))
                {
                    Directory.CreateDirectory(welsalix);
                }
            }
            return welsalix;
        }
    }
    /// <summary>
    /// Resolved again on every access, so the file used follows environment. The cached iniData is
    /// not reloaded when environment changes, so Save writes the already loaded data to whatever
    /// path this gives at that moment.
    /// </summary>
    internal static string IniPath
    {
        get
        {
            return Path.Combine(welsaLixFolder, StringTable.Get(38923));
        }
    }
    /// <summary>
    /// Sits inside the current settings folder, so a different environment also gets its own logs
    /// folder; it is created on first read.
    /// </summary>
    internal static string logsFolder
    {
        get
        {
            string logsFolder = Path.Combine(welsaLixFolder, StringTable.Get(39039));
            if (!Directory.Exists(logsFolder))
            {
                Directory.CreateDirectory(logsFolder);
            }
            return logsFolder;
        }
    }
    /// <summary>
    /// Both URL defaults take the same value from welsaLix.Tools.Server.Common.ServerPath and are
    /// used only when the INI file has no stored url.
    /// </summary>
    public static readonly string defaultUrl = welsaLix.Tools.Server.Common.ServerPath;
    public static readonly string killSwitchURL = welsaLix.Tools.Server.Common.ServerPath;
    public static string ApiUrl
    {
        get
        {
            // Falls back to defaultUrl when the key is absent; the setter only changes the
            // in-memory document until Save is called.
            return Get(StringTable.Get(39034), "url", defaultUrl);
        }
        set
        {
            Set(StringTable.Get(39010), "url", value);
        }
    }
    public static string status_url
    {
        get
        {
            return Get(StringTable.Get(39006), "status_url", killSwitchURL);
        }
        set
        {
            Set(StringTable.Get(39092), "status_url", value);
        }
    }
    /// <summary>
    /// Missing keys and text that bool.TryParse rejects both give _default. The bool Set writes
    /// value.ToString(), which is "True" or "False", and TryParse reads that back regardless of
    /// case.
    /// </summary>
    private static bool Get(string section, string key, bool _default = false)
    {
        string value = Get(section, key, null);
        if (bool.TryParse(value, out var result))
        {
            return result;
        }
        return _default;
    }
    private static void Set(string section, string key, bool value)
    {
        Set(section, key, value.ToString());
    }
    /// <summary>
    /// Missing or non-numeric text gives _default, which is -1 unless the caller passes another
    /// value.
    /// </summary>
    private static int Get(string section, string key, int _default = -1)
    {
        string value = Get(section, key, null);
        if (int.TryParse(value, out var result))
        {
            return result;
        }
        return _default;
    }
    private static void Set(string section, string key, int value)
    {
        Set(section, key, value.ToString());
    }
    /// <summary>
    /// With two arguments this overload is chosen over the ones with optional parameters, which is
    /// how the DateTime properties reach it. A missing key gives DateTime.MinValue; stored text
    /// that does not match the exact format makes ParseExact throw a FormatException.
    /// </summary>
    private static DateTime Get(string section, string key)
    {
        string value = Get(section, key, null);
        if (value == null)
            return DateTime.MinValue;
        return DateTime.ParseExact(value, StringTable.Get(39077), System.Globalization.CultureInfo.InvariantCulture);
    }
    private static void Set(string section, string key, DateTime value)
    {
        // Writes with the invariant culture, so the stored text does not depend on the machine's
        // regional settings.
        Set(section, key, value.ToString(StringTable.Get(39057), System.Globalization.CultureInfo.InvariantCulture));
    }
    static IniDataParser iniParser = new IniDataParser();
    /// <summary>
    /// Null means not loaded yet; EnsureLoaded fills it, and ClearIniStorage sets it back to null
    /// to force a fresh load.
    /// </summary>
    static IniData iniData = null;
    /// <summary>
    /// Passing null as the third argument picks this string overload, because the bool and int
    /// overloads cannot take null. A key absent from the section returns _default.
    /// </summary>
    private static string Get(string section, string key, string _default = null)
    {
        EnsureLoaded();
        return iniData[section].ContainsKey(key) ? iniData[section][key] : _default;
    }
    private static void Set(string section, string key, string value)
    {
        EnsureLoaded();
        // Assigning a null value stores the key with no text rather than removing it, which is how
        // the Clear methods blank fields.
        iniData[section][key] = value;
    }
    static void EnsureLoaded()
    {
        // Loads at most once; later calls keep working on the same cached object until
        // ClearIniStorage resets it.
        if (iniData is not null) return;
        if (File.Exists(IniPath))
        {
            // The file is read through StringCipher, so the text on disk is not handed straight to
            // the parser; the parser receives whatever ReadAllText returns.
            string iniContent = StringCipher.ReadAllText(IniPath);
            iniData = iniParser.Parse(iniContent);
        }
        else
            iniData = new IniData();
    }
    public static void Save()
    {
        EnsureLoaded();
        // Writes the whole document at once, replacing the file; changes made since loading are
        // lost if Save is never called.
        StringCipher.WriteAllText(IniPath, iniData.ToString());
    }
    public static string ToIniText()
    {
        EnsureLoaded();
        // Returns the in-memory document as INI text without going through StringCipher, so it
        // includes unsaved changes.
        return iniData.ToString();
    }
    public static void ClearIniStorage()
    {
        if (File.Exists(IniPath))
        {
            // Deletes the file and drops the cache. The next access finds no file and starts from
            // an empty document, while the folders made by welsaLixFolder stay in place.
            File.Delete(IniPath);
        }
        iniData = null;
    }
    /// <summary>
    /// The five CopyFrom calls edit the cached document in order, then one Save writes everything
    /// together. OAuthSession is not touched, so its keys keep their current values.
    /// MasterDevice.CopyFrom relies on the earlier calls having already loaded iniData.
    /// </summary>
    public static void ApplyProfile(DeviceLicense2 cls)
    {
        AppConfig.DeviceInfo.CopyFrom(cls);
        AppConfig.AccountInfo.CopyFrom(cls);
        AppConfig.MasterDevice.CopyFrom(cls);
        AppConfig.DeviceEntry.CopyFrom(cls);
        AppConfig.EnvironmentEntry.CopyFrom(cls);
        Save();
    }
    /// <summary>
    /// Static accessors over one fixed section; the section name comes from StringTable and is read
    /// once when the class is first used.
    /// </summary>
    public class DeviceInfo
    {
        public static string serial_number
        {
            get
            {
                return Get(__section, "serial_number", null);
            }
            set
            {
                Set(__section, "serial_number", value);
            }
        }
        public static bool @virtual
        {
            get
            {
                return Get(__section, "virtual", false);
            }
            set
            {
                Set(__section, "virtual", value);
            }
        }
        public static string welsalix_type
        {
            get
            {
                return Get(__section, "welsalix_type", null);
            }
            set
            {
                Set(__section, "welsalix_type", value);
            }
        }
        public static string device_hash
        {
            get
            {
                return Get(__section, "device_hash", null);
            }
            set
            {
                Set(__section, "device_hash", value);
            }
        }
        public static string encoding_lifetime
        {
            get
            {
                return Get(__section, "encoding_lifetime", null);
            }
            set
            {
                Set(__section, "encoding_lifetime", value);
            }
        }
        /// <summary>
        /// Each field is written with an empty or default value rather than removed from the file,
        /// and the change stays in memory until Save.
        /// </summary>
        public static void Clear()
        {
            serial_number = null;
            @virtual = false;
            welsalix_type = null;
            device_hash = null;
            encoding_lifetime = null;
        }
        /// <summary>
        /// Copies four of the fields; serial_number keeps whatever value is already stored.
        /// </summary>
        public static void CopyFrom(DeviceLicense2 cls)
        {
            @virtual = cls.@virtual;
            welsalix_type = cls.welsalix_type;
            device_hash = cls.device_hash;
            encoding_lifetime = cls.encoding_lifetime;
        }
        private static string __section = StringTable.Get(40827);
    }
    /// <summary>
    /// Account details in their own fixed section, with the same read and write path as DeviceInfo.
    /// </summary>
    public class AccountInfo
    {
        public static string Name
        {
            get
            {
                return Get(__section, "name", null);
            }
            set
            {
                Set(__section, "name", value);
            }
        }
        public static string email
        {
            get
            {
                return Get(__section, "email", null);
            }
            set
            {
                Set(__section, "email", value);
            }
        }
        public static string license_period
        {
            get
            {
                return Get(__section, "license_period", null);
            }
            set
            {
                Set(__section, "license_period", value);
            }
        }
        /// <summary>
        /// Derived from expires_at rather than stored. For example, if expires_at is 90.4 seconds
        /// ahead, the cast truncates to 90, and a date already in the past gives a negative number.
        /// The setter stores DateTime.Now plus the given seconds as expires_at, so setting 3600
        /// records a moment one hour from now.
        /// </summary>
        public static int expires_in
        {
            get
            {
                return (int)(expires_at - DateTime.Now).TotalSeconds;
            }
            set
            {
                Set(__section, "expires_at", DateTime.Now.AddSeconds(value));
            }
        }
        public static DateTime first_contact_at
        {
            get
            {
                return Get(__section, "first_contact_at");
            }
            set
            {
                Set(__section, "first_contact_at", value);
            }
        }
        public static DateTime created_at
        {
            get
            {
                return Get(__section, "created_at");
            }
            set
            {
                Set(__section, "created_at", value);
            }
        }
        public static DateTime expires_at
        {
            get
            {
                return Get(__section, "expires_at");
            }
            set
            {
                Set(__section, "expires_at", value);
            }
        }
        #region Extended
        /// <summary>
        /// DateTime fields are reset to DateTime.MinValue, which is written as formatted text
        /// instead of being removed from the file.
        /// </summary>
        public static void Clear()
        {
            Name = null;
            email = null;
            license_period = null;
            expires_at = DateTime.MinValue;
            first_contact_at = DateTime.MinValue;
            created_at = DateTime.MinValue;
        }
        /// <summary>
        /// DisplayName from the license becomes the stored name key.
        /// </summary>
        public static void CopyFrom(DeviceLicense2 cls)
        {
            Name = cls.DisplayName;
            email = cls.email;
            license_period = cls.license_period;
            expires_at = cls.expires_at;
            first_contact_at = cls.first_contact_at;
            created_at = cls.created_at;
        }
        #endregion
        private static string __section = StringTable.Get(40935);
    }
    /// <summary>
    /// Holds the OAuth client and token values in one section; client_id uses -1 when unset.
    /// </summary>
    public class OAuthSession
    {
        public static int client_id
        {
            get
            {
                return Get(__section, "client_id", -1);
            }
            set
            {
                Set(__section, "client_id", value);
            }
        }
        public static string client_secret
        {
            get
            {
                return Get(__section, "client_secret", null);
            }
            set
            {
                Set(__section, "client_secret", value);
            }
        }
        public static string scope
        {
            get
            {
                return Get(__section, "scope", null);
            }
            set
            {
                Set(__section, "scope", value);
            }
        }
        public static string provider
        {
            get
            {
                return Get(__section, "provider", null);
            }
            set
            {
                Set(__section, "provider", value);
            }
        }
        public static string access_token
        {
            get
            {
                return Get(__section, "access_token", null);
            }
            set
            {
                Set(__section, "access_token", value);
            }
        }
        /// <summary>
        /// Works like AccountInfo.expires_in: the setter turns a relative lifetime into an absolute
        /// expires_at, and the getter turns it back into seconds left from the current clock.
        /// </summary>
        public static int expires_in
        {
            get
            {
                return (int)(expires_at - DateTime.Now).TotalSeconds;
            }
            set
            {
                Set(__section, "expires_at", DateTime.Now.AddSeconds(value));
            }
        }
        public static DateTime expires_at
        {
            get
            {
                return Get(__section, "expires_at");
            }
            set
            {
                Set(__section, "expires_at", value);
            }
        }
        public static string refresh_token
        {
            get
            {
                return Get(__section, "refresh_token", null);
            }
            set
            {
                Set(__section, "refresh_token", value);
            }
        }
        private static string __section = StringTable.Get(40634);
        /// <summary>
        /// Puts every field back to its unset value (-1, null or DateTime.MinValue) in memory; the
        /// file changes only on the next Save.
        /// </summary>
        public static void Reset()
        {
            client_id = -1;
            client_secret = null;
            scope = null;
            provider = null;
            access_token = null;
            expires_at = DateTime.MinValue;
            refresh_token = null;
        }
    }
    /// <summary>
    /// Same keys as a slave DeviceEntry, but in one fixed section for the master device.
    /// </summary>
    public class MasterDevice
    {
        public static string serial_number
        {
            get
            {
                return Get(__section, "serial_number", null);
            }
            set
            {
                Set(__section, "serial_number", value);
            }
        }
        public static bool @virtual
        {
            get
            {
                return Get(__section, "virtual", false);
            }
            set
            {
                Set(__section, "virtual", value);
            }
        }
        public static string welsalix_type
        {
            get
            {
                return Get(__section, "welsalix_type", null);
            }
            set
            {
                Set(__section, "welsalix_type", value);
            }
        }
        public static string device_hash
        {
            get
            {
                return Get(__section, "device_hash", null);
            }
            set
            {
                Set(__section, "device_hash", value);
            }
        }
        public static string Name
        {
            get
            {
                return Get(__section, "name", null);
            }
            set
            {
                Set(__section, "name", value);
            }
        }
        public static string email
        {
            get
            {
                return Get(__section, "email", null);
            }
            set
            {
                Set(__section, "email", value);
            }
        }
        public static string license_period
        {
            get
            {
                return Get(__section, "license_period", null);
            }
            set
            {
                Set(__section, "license_period", value);
            }
        }
        public static int expires_in
        {
            get
            {
                return (int)((expires_at ?? DateTime.Now) - DateTime.Now).TotalSeconds;
            }
            set
            {
                Set(__section, "expires_at", DateTime.Now.AddSeconds(value));
            }
        }
        /// <summary>
        /// The getter always yields a value, with DateTime.MinValue for a missing key. A null
        /// assignment is stored as DateTime.MinValue, so null and MinValue read back the same.
        /// </summary>
        public static DateTime? first_contact_at
        {
            get
            {
                return Get(__section, "first_contact_at");
            }
            set
            {
                Set(__section, "first_contact_at", value ?? DateTime.MinValue);
            }
        }
        public static DateTime created_at
        {
            get
            {
                return Get(__section, "created_at");
            }
            set
            {
                Set(__section, "created_at", value);
            }
        }
        public static DateTime? expires_at
        {
            get
            {
                return Get(__section, "expires_at");
            }
            set
            {
                Set(__section, "expires_at", value ?? DateTime.MinValue);
            }
        }
        public static void RemoveSection()
        {
            // Goes to iniData directly without calling EnsureLoaded, so the document has to be
            // loaded before this is called.
            AppConfig.iniData.Sections.RemoveSection(__section);
        }
        public static void CopyFrom(DeviceLicense2 cls)
        {
            // With no master in the license the whole section is removed instead of being cleared
            // key by key.
            if (cls.master == null)
                RemoveSection();
            else
            {
                @virtual = cls.master.@virtual;
                welsalix_type = cls.master.welsalix_type;
                device_hash = cls.master.device_hash;
                serial_number = cls.master.serial_number;
                Name = cls.master.Name;
                email = cls.master.email;
                license_period = cls.master.license_period;
                expires_at = cls.master.expires_at;
                first_contact_at = cls.master.first_contact_at;
                created_at = cls.master.created_at;
            }
        }
        private static string __section = StringTable.Get(40265);
    }
    /// <summary>
    /// One instance per slave section. The static members list, clear and rebuild all such
    /// sections, while each instance reads and writes its own section through the shared Get and
    /// Set.
    /// </summary>
    public class DeviceEntry : ns.IDevice
    {
        /// <summary>
        /// Selects sections by name prefix and takes the rest of the name as the serial number.
        /// Replace removes every occurrence of the prefix in the name, not only the leading one.
        /// The entries built here hold no values of their own; each property reads the INI document
        /// when it is accessed.
        /// </summary>
        public static ns.IDevice[] get()
        {
            EnsureLoaded();
            System.Collections.Generic.List<ns.IDevice> slaves = new System.Collections.Generic.List<ns.IDevice>();
            foreach (SectionData section in AppConfig.iniData.Sections)
            {
                if (section.SectionName.StartsWith(StringTable.Get(40258)))
                {
                    string serial_number = section.SectionName.Replace(StringTable.Get(40258), "");
                    slaves.Add(new AppConfig.DeviceEntry(serial_number));
                }
            }
            return slaves.ToArray();
        }
        public static void ClearAll()
        {
            EnsureLoaded();
            // Names are gathered first and removed in a second loop, because removing sections
            // while enumerating the same collection would break the foreach.
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (SectionData section in AppConfig.iniData.Sections)
            {
                if (section.SectionName.StartsWith(StringTable.Get(40378)))
                {
                    names.Add(section.SectionName);
                }
            }

            foreach (string name in names)
            {
                AppConfig.iniData.Sections.RemoveSection(name);
            }
        }
        public static void CopyFrom(DeviceLicense2 cls)
        {
            // A license of this particular type gets every slave section removed. Otherwise a
            // non-null slaves list replaces all existing entries, and a null list leaves the
            // stored slaves as they are.
            if (cls.welsalix_type == StringTable.Get(40370))
                ClearAll();
            else
            {
                if (cls.slaves is not null)
                {
                    ClearAll();
                    foreach (DeviceLicense slave in cls.slaves)
                    {
                        // Creating the entry only sets its section name; the section gains content
                        // through the assignments below. Two slaves with the same serial number
                        // write to the same section, and the later one wins.
                        AppConfig.DeviceEntry n = new AppConfig.DeviceEntry(slave.serial_number);
                        n.@virtual = slave.@virtual;
                        n.welsalix_type = slave.welsalix_type;
                        n.device_hash = slave.device_hash;
                        n.serial_number = slave.serial_number;
                        n.Name = slave.Name;
                        n.email = slave.email;
                        n.license_period = slave.license_period;
                        n.expires_at = slave.expires_at;
                        n.first_contact_at = slave.first_contact_at;
                        n.created_at = slave.created_at;
                    }
                }
                else
                    return;
            }
        }
        public int Id => _id;
        readonly int _id;
        string __section = StringTable.Get(40364);
        /// <summary>
        /// The section name is a StringTable prefix followed by the serial number, so the serial
        /// number is what tells entries apart in the file.
        /// </summary>
        public DeviceEntry(string serial_number)
        {
            __section = StringTable.Get(40348) + serial_number;
        }
        public bool @virtual
        {
            get
            {
                return Get(__section, "virtual", false);
            }
            set
            {
                Set(__section, "virtual", value);
            }
        }
        public string serial_number
        {
            get
            {
                return Get(__section, "serial_number", null);
            }
            set
            {
                Set(__section, "serial_number", value);
            }
        }
        public string welsalix_type
        {
            get
            {
                return Get(__section, "welsalix_type", null);
            }
            set
            {
                Set(__section, "welsalix_type", value);
            }
        }
        public string device_hash
        {
            get
            {
                return Get(__section, "device_hash", null);
            }
            set
            {
                Set(__section, "device_hash", value);
            }
        }
        public string Name
        {
            get
            {
                return Get(__section, "name", null);
            }
            set
            {
                Set(__section, "name", value);
            }
        }
        /// <summary>
        /// Satisfies the interface's name member by returning the stored name key.
        /// </summary>
        string ns.IDevice.name => Name;
        public string email
        {
            get
            {
                return Get(__section, "email", null);
            }
            set
            {
                Set(__section, "email", value);
            }
        }
        public string license_period
        {
            get
            {
                return Get(__section, "license_period", null);
            }
            set
            {
                Set(__section, "license_period", value);
            }
        }
        /// <summary>
        /// Reads the same way as the master device's expires_in: seconds from now until expires_at,
        /// negative once that moment has passed.
        /// </summary>
        public int expires_in
        {
            get
            {
                return (int)((expires_at ?? DateTime.Now) - DateTime.Now).TotalSeconds;
            }
            set
            {
                Set(__section, "expires_at", DateTime.Now.AddSeconds(value));
            }
        }
        public DateTime? first_contact_at
        {
            get
            {
                return Get(__section, "first_contact_at");
            }
            set
            {
                Set(__section, "first_contact_at", value ?? DateTime.MinValue);
            }
        }
        public DateTime created_at
        {
            get
            {
                return Get(__section, "created_at");
            }
            set
            {
                Set(__section, "created_at", value);
            }
        }
        public DateTime? expires_at
        {
            get
            {
                return Get(__section, "expires_at");
            }
            set
            {
                Set(__section, "expires_at", value ?? DateTime.MinValue);
            }
        }
    }
    /// <summary>
    /// One section per environment, named by a prefix plus the environment name; the static members
    /// list and rebuild them in the same way as DeviceEntry.
    /// </summary>
    public class EnvironmentEntry
    {
        public static ns.Environment[] get()
        {
            EnsureLoaded();
            System.Collections.Generic.List<ns.Environment> environments = new System.Collections.Generic.List<ns.Environment>();
            foreach (SectionData section in AppConfig.iniData.Sections)
            {
                if (section.SectionName.StartsWith(StringTable.Get(40105)))
                {
                    // The name placed in the result comes from the section's stored name key, not
                    // from the text after the prefix in the section name.
                    AppConfig.EnvironmentEntry ienv = new AppConfig.EnvironmentEntry(section.SectionName.Replace(StringTable.Get(40105), ""));
                    ns.Environment @out = new ns.Environment();
                    @out.name = ienv.Name;
                    @out.@default = ienv.@default;
                    environments.Add(@out);
                }
            }
            return environments.ToArray();
        }
        /// <summary>
        /// Collects the names first and removes afterwards, for the same reason as
        /// DeviceEntry.ClearAll.
        /// </summary>
        public static void ClearAll()
        {
            EnsureLoaded();
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (SectionData section in AppConfig.iniData.Sections)
            {
                if (section.SectionName.StartsWith(StringTable.Get(40091)))
                {
                    names.Add(section.SectionName);
                }
            }

            foreach (string name in names)
            {
                AppConfig.iniData.Sections.RemoveSection(name);
            }
        }
        public static void CopyFrom(DeviceLicense2 cls)
        {
            // Always clears before copying, so a license with a null environments list leaves no
            // environment sections at all.
            ClearAll();
            if (cls.environments is not null)
                foreach (ns.Environment environment in cls.environments)
                {
                    // An environment whose name repeats an earlier one writes into the same
                    // section, so the last occurrence's default flag is what remains.
                    AppConfig.EnvironmentEntry n = new AppConfig.EnvironmentEntry(environment.name);
                    n.Name = environment.name;
                    n.@default = environment.@default;
                }
        }
        public int Id => _id;
        readonly int _id;
        string __section = StringTable.Get(40077);
        /// <summary>
        /// Builds the section name from a StringTable prefix plus the environment name; nothing is
        /// written until a property is set.
        /// </summary>
        public EnvironmentEntry(string name)
        {
            __section = StringTable.Get(40186) + name;
        }
        public string Name
        {
            get
            {
                return Get(__section, "name", null);
            }
            set
            {
                Set(__section, "name", value);
            }
        }
        /// <summary>
        /// A missing key or unparsable text reads as false.
        /// </summary>
        public bool @default
        {
            get
            {
                return Get(__section, "default", false);
            }
            set
            {
                Set(__section, "default", value);
            }
        }
    }
}
