using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace BelbeTec.UserControls;

public partial class Timer : UserControl
{
    public Timer()
    {
        // Loads the markup; its bindings read DayStart, DayStop and Duration from the inherited
        // DataContext.
        InitializeComponent();
    }
}
