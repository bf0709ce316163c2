/*
 * Code-behind for a spinner overlay control whose constructor only loads its markup-defined
 * layout.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace BelbeTec.UserControls;

public partial class OverlaySpinner : UserControl
{
	public OverlaySpinner()
	{
		InitializeComponent();
	}
}
