using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ImageCatalog_2.AvaloniaViews
{
    public partial class GeneralTabView : UserControl
    {
        /// <summary>
        /// InitializeComponent loads the XAML. This view adds no code-behind logic.
        /// </summary>
        public GeneralTabView()
        {
            InitializeComponent();
        }
    }
}
