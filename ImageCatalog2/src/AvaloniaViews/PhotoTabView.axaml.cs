/*
 * Code-behind for a user control whose layout comes from XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ImageCatalog_2.AvaloniaViews;

public partial class PhotoTabView : UserControl
{
    public PhotoTabView()
    {
        // Builds the child controls from the paired markup.
        this.InitializeComponent();
    }
}
