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

public class Spinner : UserControl
{
    public Spinner() => InitializeComponent();
    /// <summary>
    /// Passing false skips loading the XAML, leaving the control without dots.
    /// </summary>
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
            return;
        }
    }
}
