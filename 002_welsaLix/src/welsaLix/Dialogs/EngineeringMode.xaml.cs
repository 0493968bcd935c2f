using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using ToolsServerHelper = welsaLix.Tools.Server.Helper;

namespace welsaLix
{
    public partial class EngineeringMode : Window
    {
        public EngineeringMode(object datacontext)
        {
            this.InitializeComponent();
        }
    }
}
