// The user settings the logger's sheets read by name (welsaLix.Logger), declared nowhere in the first commit: gauge
// width and decimals (GaugeBaseCtrl) and the measurement selection's filters (DlgMeasSelect).
using System.Configuration;
using welsaLix.Common;

namespace welsaLix.Logger
{
    public sealed class LoggerSettings : ApplicationSettingsBase
    {
        public static LoggerSettings Default { get; } = (LoggerSettings)Synchronized(new LoggerSettings());

        [UserScopedSetting, DefaultSettingValue("160")]
        public int GaugeWidth { get { return (int)this["GaugeWidth"]; } set { this["GaugeWidth"] = value; } }

        [UserScopedSetting, DefaultSettingValue("-1")]
        public int GaugeDecimalCount { get { return (int)this["GaugeDecimalCount"]; } set { this["GaugeDecimalCount"] = value; } }

        [UserScopedSetting, DefaultSettingValue("Long")]
        public TreeNameDisplay MeasTreeNameDisplay { get { return (TreeNameDisplay)this["MeasTreeNameDisplay"]; } set { this["MeasTreeNameDisplay"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string MeasFilterText { get { return (string)this["MeasFilterText"]; } set { this["MeasFilterText"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MeasFilterGroup { get { return (bool)this["MeasFilterGroup"]; } set { this["MeasFilterGroup"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool MeasFilterTextContains { get { return (bool)this["MeasFilterTextContains"]; } set { this["MeasFilterTextContains"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MeasFilterTextCaseSensitive { get { return (bool)this["MeasFilterTextCaseSensitive"]; } set { this["MeasFilterTextCaseSensitive"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool MeasFilterUncheckedFolders { get { return (bool)this["MeasFilterUncheckedFolders"]; } set { this["MeasFilterUncheckedFolders"] = value; } }
    }
}
