// String tables of the measurement selection (no .resx in the repo): resource keys read by name (welsaLix.Common.Properties)
// and the icon file names and formats of the shared resource assembly (Resource.Properties); the icons are blank
// placeholders linked under these names (welsaLix.csproj, ItemGroup 003).
namespace welsaLix.Common.Properties
{
    internal static class Resources
    {
        /// <summary>Key of the selection dialog's title.</summary>
        public const string TreeViewValueSet = "TreeViewValueSet";
        /// <summary>Key of the warning that the ECU could not be asked for its identifiers.</summary>
        public const string DbcRequestUnsuccessful = "DbcRequestUnsuccessful";
    }
}

namespace Resource.Properties
{
    internal static class Resources
    {
        public const string MeasData = "MeasData.png";
        public const string Param_Type_Map = "Param_Type_Map.png";
        public const string ChAxis = "ChAxis.png";
        public const string Inputs = "Inputs.png";
        public const string Param_Type_Value = "Param_Type_Value.png";
        public const string Page_Type_ByFunction = "Page_Type_ByFunction.png";
        public const string Param_Type_Curve = "Param_Type_Curve.png";
        public const string Merge = "Merge.png";
        public const string CriticalMotor = "CriticalMotor.png";
        /// <summary>Array element in the tree: name, element number, element count.</summary>
        public const string Array_format_MeasSel = "{0} [{1}/{2}]";
    }
}
