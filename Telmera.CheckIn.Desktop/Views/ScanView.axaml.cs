/*
 * A control whose code only loads its markup.
 */
using Avalonia.Controls;

namespace Telmera.CheckIn.Desktop.Views;

public partial class ScanView : UserControl
{
    public ScanView()
    {
        InitializeComponent();
    }
}
