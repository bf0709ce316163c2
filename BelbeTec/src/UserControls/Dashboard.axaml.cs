using Avalonia.Controls;

namespace BelbeTec.UserControls;

public partial class Dashboard : UserControl
{
    public Dashboard()
    {
        // Header, Timer and Activities read the DashboardViewModel from the inherited DataContext.
        InitializeComponent();
    }
}
