/*
 * Avalonia user control with no logic of its own; its content comes from markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ImageCatalog_2.AvaloniaViews
{
    public partial class ThumbnailsTabView : UserControl
    {
        public ThumbnailsTabView()
        {
            // Loads the markup, so child controls exist only after this call.
            InitializeComponent();
        }
    }
}
