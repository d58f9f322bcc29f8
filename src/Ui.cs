/*
 * Builds UI pieces from the application's shared resources: brushes and styles looked up by key,
 * and text blocks whose colour comes from one of those brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Wherefrom.Core;

namespace Wherefrom;

internal static class Ui
{
    public static Brush B(string key) => (Brush)Application.Current.Resources[key];
    public static Style S(string key) => (Style)Application.Current.Resources[key];

    /// <summary>
    /// "bold" gives SemiBold weight; text that doesn't fit is cut with an ellipsis.
    /// </summary>
    public static TextBlock Text(string s, double size = 13, bool bold = false, string brush = "Ink", bool wrap = true) => new()
    {
        Text = s, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = B(brush), TextWrapping = wrap ? TextWrapping.Wrap : TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
}
