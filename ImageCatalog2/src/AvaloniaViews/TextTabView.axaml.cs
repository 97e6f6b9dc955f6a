/*
 * Code-behind for a user control whose constructor just loads its XAML-defined content.
 */
namespace ImageCatalog_2.AvaloniaViews;

using Avalonia.Controls;

public partial class TextTabView : UserControl
{
    public TextTabView()
    {
        InitializeComponent();
    }
}
