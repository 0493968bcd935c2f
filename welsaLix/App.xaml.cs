using System.Windows;
using welsaLix.ViewModels;

namespace welsaLix
{
    /// <summary>
    /// The program's start: the view model, the user's first state and page, then the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            BFViewModel model = new BFViewModel();
            AppStartup.PrepareUser(model.UserModel);
            model.NavigationModel.Mode = AppStartup.FirstPageMode(e.Args, model.UserModel);

            new MainWindow(model).Show();
        }
    }
}
