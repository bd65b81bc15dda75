using System.Windows;
using NetFinder.App.ViewModels;

namespace NetFinder.App;

public partial class MainWindow : Window
{
    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        Title = AppInfo.Title;
        Loaded += async (_, _) => await vm.InitializeAsync();
        // The view model asks about unrestored IP settings; Cancel keeps the window open.
        Closing += (_, e) => e.Cancel = !vm.ConfirmClose();
        Closed += (_, _) => vm.Shutdown();
        // The title bar is styled only after the native window handle exists.
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }
}
