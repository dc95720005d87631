/*
 * Startup runs the base startup first, then calls ThemeService.Instance.Load.
 */
using System.Windows;
using PSMan.UI.Services;

namespace PSMan.UI;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeService.Instance.Load();
    }
}
