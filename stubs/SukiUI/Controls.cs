// Stand-in for SukiUI (not served here): only the members this program calls.
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace SukiUI.Controls
{
    public class SukiWindow : Window
    {
        protected override Type StyleKeyOverride => typeof(Window);
    }

    public class GlassCard : Border
    {
        static GlassCard() =>
            BackgroundProperty.OverrideDefaultValue<GlassCard>(new ImmutableSolidColorBrush(Color.Parse("#D9FFFFFF")));
    }
}

namespace SukiUI
{
    public class SukiTheme : Styles
    {
        public SukiTheme()
        {
            Resources["SukiText"] = Brush.Parse("#1F2328");
            Resources["SukiLowText"] = Brush.Parse("#6B7280");
        }
    }
}
