using System.Configuration;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.CodeDom.Compiler;

using welsaLix.Common;
using bravelia.ASAP2;

namespace welsaLix.Emulator.Properties
{
	[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
	internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
	{
		public static Settings Default
		{
			get
			{
				return Settings.defaultInstance;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("True")]
		public bool _3DAutoScale
		{
			get
			{
				return (bool)this["_3DAutoScale"];
			}
			set
			{
				this["_3DAutoScale"] = value;
			}
		}

		[global::System.Configuration.ApplicationScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("10")]
		public int _3DPrecision
		{
			get
			{
				return (int)this["_3DPrecision"];
			}
		}

		[global::System.Configuration.ApplicationScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("40")]
		public int _3DSelectionSize
		{
			get
			{
				return (int)this["_3DSelectionSize"];
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool _3DDarkBackground
		{
			get
			{
				return (bool)this["_3DDarkBackground"];
			}
			set
			{
				this["_3DDarkBackground"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("True")]
		public bool _3DShowAxes
		{
			get
			{
				return (bool)this["_3DShowAxes"];
			}
			set
			{
				this["_3DShowAxes"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool _3DShowOnlyMinMaxAxisValues
		{
			get
			{
				return (bool)this["_3DShowOnlyMinMaxAxisValues"];
			}
			set
			{
				this["_3DShowOnlyMinMaxAxisValues"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("255")]
		public byte _3DBlending
		{
			get
			{
				return (byte)this["_3DBlending"];
			}
			set
			{
				this["_3DBlending"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool _3DShowLimits
		{
			get
			{
				return (bool)this["_3DShowLimits"];
			}
			set
			{
				this["_3DShowLimits"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool _3DWireFrame
		{
			get
			{
				return (bool)this["_3DWireFrame"];
			}
			set
			{
				this["_3DWireFrame"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("True")]
		public bool _3DShowSupportPoint
		{
			get
			{
				return (bool)this["_3DShowSupportPoint"];
			}
			set
			{
				this["_3DShowSupportPoint"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool FilterGroup
		{
			get
			{
				return (bool)this["FilterGroup"];
			}
			set
			{
				this["FilterGroup"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("True")]
		public bool FilterTextContains
		{
			get
			{
				return (bool)this["FilterTextContains"];
			}
			set
			{
				this["FilterTextContains"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool FilterTextCaseSensitive
		{
			get
			{
				return (bool)this["FilterTextCaseSensitive"];
			}
			set
			{
				this["FilterTextCaseSensitive"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool FilterUncheckedFolders
		{
			get
			{
				return (bool)this["FilterUncheckedFolders"];
			}
			set
			{
				this["FilterUncheckedFolders"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("NotSet")]
		public CHAR_TYPE FilterType
		{
			get
			{
				return (CHAR_TYPE)this["FilterType"];
			}
			set
			{
				this["FilterType"] = value;
			}
		}

		[global::System.Configuration.ApplicationScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("100")]
		public int UpdateCycleInMS
		{
			get
			{
				return (int)this["UpdateCycleInMS"];
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool ShowEditableOnly
		{
			get
			{
				return (bool)this["ShowEditableOnly"];
			}
			set
			{
				this["ShowEditableOnly"] = value;
			}
		}

		[global::System.Configuration.ApplicationScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("1024")]
		public int CntBytesForCRCCheck
		{
			get
			{
				return (int)this["CntBytesForCRCCheck"];
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("True")]
		public bool UseChecksumForTransfers
		{
			get
			{
				return (bool)this["UseChecksumForTransfers"];
			}
			set
			{
				this["UseChecksumForTransfers"] = value;
			}
		}

		[global::System.Configuration.ApplicationScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("16")]
		public int CCPFactorStd
		{
			get
			{
				return (int)this["CCPFactorStd"];
			}
		}

		[global::System.Configuration.ApplicationScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("32")]
		public int CCPFactorTransfer
		{
			get
			{
				return (int)this["CCPFactorTransfer"];
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("0")]
		public double FncOffset
		{
			get
			{
				return (double)this["FncOffset"];
			}
			set
			{
				this["FncOffset"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("1")]
		public double FncMultiply
		{
			get
			{
				return (double)this["FncMultiply"];
			}
			set
			{
				this["FncMultiply"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("Long")]
		public TreeNameDisplay TreeNameDisplay
		{
			get
			{
				return (TreeNameDisplay)this["TreeNameDisplay"];
			}
			set
			{
				this["TreeNameDisplay"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("<ArrayOfInt><int>-12183041</int><int>-587252481</int><int>1526694143</int><int>687856895</int><int>514523135</int><int>338231295</int></ArrayOfInt>")]
		public int[] _3DColors
		{
			get
			{
				return (int[])this["_3DColors"];
			}
			set
			{
				this["_3DColors"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("True")]
		public bool MeasFilterTextContains
		{
			get
			{
				return (bool)this["MeasFilterTextContains"];
			}
			set
			{
				this["MeasFilterTextContains"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool MeasFilterTextCaseSensitive
		{
			get
			{
				return (bool)this["MeasFilterTextCaseSensitive"];
			}
			set
			{
				this["MeasFilterTextCaseSensitive"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool MeasFilterUncheckedFolders
		{
			get
			{
				return (bool)this["MeasFilterUncheckedFolders"];
			}
			set
			{
				this["MeasFilterUncheckedFolders"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("Long")]
		public TreeNameDisplay MeasTreeNameDisplay
		{
			get
			{
				return (TreeNameDisplay)this["MeasTreeNameDisplay"];
			}
			set
			{
				this["MeasTreeNameDisplay"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("")]
		public string MeasFilterText
		{
			get
			{
				return (string)this["MeasFilterText"];
			}
			set
			{
				this["MeasFilterText"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool MeasFilterGroup
		{
			get
			{
				return (bool)this["MeasFilterGroup"];
			}
			set
			{
				this["MeasFilterGroup"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("160")]
		public int GaugeWidth
		{
			get
			{
				return (int)this["GaugeWidth"];
			}
			set
			{
				this["GaugeWidth"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("-1")]
		public int GaugeDecimalCount
		{
			get
			{
				return (int)this["GaugeDecimalCount"];
			}
			set
			{
				this["GaugeDecimalCount"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("-1")]
		public int VarDecimalCount
		{
			get
			{
				return (int)this["VarDecimalCount"];
			}
			set
			{
				this["VarDecimalCount"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("-1")]
		public int VarXDecimalCount
		{
			get
			{
				return (int)this["VarXDecimalCount"];
			}
			set
			{
				this["VarXDecimalCount"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("-1")]
		public int VarYDecimalCount
		{
			get
			{
				return (int)this["VarYDecimalCount"];
			}
			set
			{
				this["VarYDecimalCount"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("-1")]
		public int VarZDecimalCount
		{
			get
			{
				return (int)this["VarZDecimalCount"];
			}
			set
			{
				this["VarZDecimalCount"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("")]
		public string LastBinFile
		{
			get
			{
				return (string)this["LastBinFile"];
			}
			set
			{
				this["LastBinFile"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("False")]
		public bool CreateDebugLog
		{
			get
			{
				return (bool)this["CreateDebugLog"];
			}
			set
			{
				this["CreateDebugLog"] = value;
			}
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Diagnostics.DebuggerNonUserCode]
		[global::System.Configuration.DefaultSettingValue("0")]
		public int OptionsIdx
		{
			get
			{
				return (int)this["OptionsIdx"];
			}
			set
			{
				this["OptionsIdx"] = value;
			}
		}

		public Settings()
		{
		}

		private static Settings defaultInstance = (Settings)SettingsBase.Synchronized(new Settings());
	}
}
