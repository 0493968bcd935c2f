/*
 * Exposes version strings for display. Each one is read fresh on every get from the running
 * assembly or from static members of other classes, with no caching and no change notification.
 */
using welsaLix.Database;
using welsaLix.Tools;
using System.Reflection;

namespace welsaLix.ViewModels
{
  //--------------------------------------------------------------------------------
  /// <summary>
  /// Display software versions
  /// </summary>
  public class VersionModel
  {
    /// <summary>
    /// ToString(4) gives all four components of the executing assembly's version, for example
    /// 1.2.0.15.
    /// </summary>
    public string UserInterfaceVersion
    { get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(4); } }

    public string SdkVersion
    { get { return ToolBox.ServerApiVersion; } }

    public string ToolApiVersion
    { get { return ToolBox.ToolApiVersion; } }

    public string HardwareApiVersion
    { get { return welsaLix.Hardware.Version.HardwareApiVersion; } }

    public string FirmwareVersion
    { get { return welsaLix.Hardware.Version.FirmwareiVersion; } }

    public string DatabaseApiVersion
    { get { return Helper.DatabaseApiVersion; } }  // API version of database logic (not file)

    public string BinaryApiVersion
    { get { return "Todo"; } }
  }
}
