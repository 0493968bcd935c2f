using System.Configuration;

namespace welsaLix.Chart.Properties
{
	/// <summary>
	/// How a series is named in the lists and menus: by its short name or by its description (data point).
	/// </summary>
	public enum NameDisplay
	{
		ShortName,
		FullName,
		desc = FullName
	}

	/// <summary>
	/// User settings of the chart view, kept between sessions.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

		public static Settings Default
		{
			get
			{
				return defaultInstance;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool Upgraded
		{
			get
			{
				return (bool)this["Upgraded"];
			}
			set
			{
				this["Upgraded"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("ShortName")]
		public NameDisplay NameDisplay
		{
			get
			{
				return (NameDisplay)this["NameDisplay"];
			}
			set
			{
				this["NameDisplay"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool Stacked
		{
			get
			{
				return (bool)this["Stacked"];
			}
			set
			{
				this["Stacked"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool AutoScale
		{
			get
			{
				return (bool)this["AutoScale"];
			}
			set
			{
				this["AutoScale"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool ShowCrosshair
		{
			get
			{
				return (bool)this["ShowCrosshair"];
			}
			set
			{
				this["ShowCrosshair"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool ShowGrid
		{
			get
			{
				return (bool)this["ShowGrid"];
			}
			set
			{
				this["ShowGrid"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool ShowLimits
		{
			get
			{
				return (bool)this["ShowLimits"];
			}
			set
			{
				this["ShowLimits"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("False")]
		public bool DarkMode
		{
			get
			{
				return (bool)this["DarkMode"];
			}
			set
			{
				this["DarkMode"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("FilledCircle")]
		public global::welsaLix.Chart.MarkerStyle MarkerStyle
		{
			get
			{
				return (global::welsaLix.Chart.MarkerStyle)this["MarkerStyle"];
			}
			set
			{
				this["MarkerStyle"] = value;
			}
		}

		[UserScopedSetting]
		[DefaultSettingValue("True")]
		public bool GroupByUnit
		{
			get
			{
				return (bool)this["GroupByUnit"];
			}
			set
			{
				this["GroupByUnit"] = value;
			}
		}
	}
}
