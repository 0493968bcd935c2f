using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using welsaLix.ViewModels;

namespace welsaLix
{
    /// <summary>What the main window needs at its start.</summary>
    public static class AppStartup
    {
        /// <summary>
        /// The user's state before the main window opens: no middleware from the server yet (so development
        /// protocols stay filtered out) and no private beta.
        /// </summary>
        public static void PrepareUser(UserModel user)
        {
            user.Middleware = new byte[0];
            user.AllowPrivateBeta = false;
        }

        /// <summary>
        /// The first page: a log file given on the command line opens in the Viewer; otherwise the program waits
        /// for the licence and the database (ActiveAuthentication, which the database's Ready turns into Programming).
        /// </summary>
        public static NavigationModel.PageMode FirstPageMode(string[] args, UserModel user)
        {
            if (args != null && args.Length > 0 && File.Exists(args[0]))
            {
                user.SelectedViewerFilePath = Path.GetFullPath(args[0]);
                return NavigationModel.PageMode.Viewer;
            }

            return NavigationModel.PageMode.ActiveAuthentication;
        }

        /// <summary>
        /// Draws the background logo of the main window (its bFBackgroundLogo): the product name, faint.
        /// The logo bitmap (Properties.Resources.bLogbybFlash) is not in the repo.
        /// </summary>
        public static void DrawBackgroundImage()
        {
            ContentControl logo = Application.Current.MainWindow?.FindName("bFBackgroundLogo") as ContentControl;

            if (logo == null)
            {
                return;
            }

            logo.IsHitTestVisible = false;
            logo.Content = new Viewbox
            {
                Margin = new Thickness(60),
                Child = new TextBlock
                {
                    Text = "welsaLix",
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.SteelBlue,
                    Opacity = 0.15
                }
            };
        }
    }
}
