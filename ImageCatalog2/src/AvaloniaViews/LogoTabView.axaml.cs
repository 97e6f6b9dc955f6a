using Avalonia.Controls;

namespace ImageCatalog_2.AvaloniaViews;

/// <summary>
/// Code-behind for the logo settings tab; the XAML bindings target the inherited DataContext.
/// </summary>
public partial class LogoTabView : UserControl
{
    public LogoTabView()
    {
        InitializeComponent();
    }
}
