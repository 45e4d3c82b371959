using System.Windows;
using System.Windows.Media;

namespace Llamp.Theming;

/// <summary>
/// Bitmap art for one brush property of a skin: the image and the insets that stay unscaled when
/// it is stretched (nine-slice).
/// </summary>
public sealed class NineSliceArt
{
    public ImageSource? Source { get; init; }
    public Thickness Insets { get; init; }
}
