using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace ImageCatalog_2.AvaloniaViews
{
    /// <summary>
    /// Code-behind for the thumbnail settings tab; all values come through bindings on the
    /// inherited DataContext, so this class holds no state.
    /// </summary>
    public class ThumbnailsTabView : UserControl
    {
        public ThumbnailsTabView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Passing false skips loading the XAML, so no child controls or bindings get created.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.13.0")]
        [global::System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverageAttribute]
        public void InitializeComponent(
            bool loadXaml = true
        )
        {
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
