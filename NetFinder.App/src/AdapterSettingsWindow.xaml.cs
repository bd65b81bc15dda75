/*
 * Binds the window to its view model, closes it when the view model asks, and themes the title
 * bar.
 */
using System.Windows;
using NetFinder.App.ViewModels;

namespace NetFinder.App;

public partial class AdapterSettingsWindow : Window
{
    public AdapterSettingsWindow(AdapterSettingsViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.CloseRequested += Close;
        SourceInitialized += (_, _) => ThemeManager.ApplyTitleBar(this);
    }
}
