using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace ObvaTro.App;

/// <summary>The WinUI part of <see cref="PcViewModel"/>: only the WinUI build compiles this file.</summary>
public sealed partial class PcViewModel
{
    /// <summary>
    /// A new brush is built on every read.
    /// </summary>
    public Brush StatusBrush => new SolidColorBrush(Online ? Color.FromArgb(255, 46, 160, 67) : Color.FromArgb(255, 140, 150, 160));
    public Visibility HasInfoVisibility => HasInfo ? Visibility.Visible : Visibility.Collapsed;
}
