using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Telmera.CheckIn.Desktop.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Passing false skips loading the markup, so the view gets none of its controls.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    [global::System.CodeDom.Compiler.GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.3.22.0")]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
        global::Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
