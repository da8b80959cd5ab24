using System.Windows.Media;

namespace ZenbeZa.App;

/// <summary>Colores de la app.</summary>
internal static class Theme
{
    /// <summary>Fondo de las ventanas, mientras carga el panel web.</summary>
    public static readonly SolidColorBrush Bg = Freeze(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x1E, 0x23, 0x2B)));

    private static SolidColorBrush Freeze(SolidColorBrush b) { b.Freeze(); return b; }
}
