/*
 * Builds one dictionary of three frozen brushes on first use and merges that same instance into
 * each element passed to Apply, which calls Init itself so callers need not.
 */
using System.Windows;
using System.Windows.Media;

namespace RevKit.Services
{
    /// <summary>The add-in's brushes, merged into each window's and the pane's resources.</summary>
    public static class ThemeManager
    {
        private static ResourceDictionary _brushes;

        public static void Init()
        {
            if (_brushes != null) return;
            _brushes = new ResourceDictionary
            {
                ["Brush.Text"] = Frozen(0x20, 0x20, 0x20),
                ["Brush.TextMuted"] = Frozen(0x70, 0x70, 0x70),
                ["Brush.Accent"] = Frozen(0x1F, 0x6F, 0xC5),
            };
        }

        public static void Apply(FrameworkElement element)
        {
            Init();
            element.Resources.MergedDictionaries.Add(_brushes);
        }

        private static Brush Frozen(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // Frozen brushes are read-only, so the one instance can be shared by every element it
            // is merged into.
            brush.Freeze();
            return brush;
        }
    }
}
