/*
 * Avalonia user control whose constructor loads its paired AXAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Telmera.CheckIn.Desktop.Views;

public partial class SetupView : UserControl
{
    public SetupView()
    {
        // Builds the child controls declared in the markup.
        InitializeComponent();
    }
}
