/*
 * Code-behind for a user control whose only logic is building its content from the paired XAML
 * markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;

namespace BelbeTec.UserControls;

public partial class Spinner : UserControl
{
    /// <summary>
    /// Without InitializeComponent the XAML is never loaded and the control shows nothing.
    /// </summary>
    public Spinner() => InitializeComponent();
}
