// Stand-in for SukiUI (not served here): only the members this program calls.
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace SukiUI.Controls
{
    public class SukiWindow : Window
    {
        /// <summary>
        /// In this stub the window is styled as a plain Avalonia Window, so SukiUI's own window
        /// template and title bar do not appear.
        /// </summary>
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
            // Icons take their colour from the button around them, as the card's button styles expect.
            Resources[typeof(PathIcon)] = new ControlTheme(typeof(PathIcon))
            {
                Setters =
                {
                    new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<PathIcon>((icon, _) => new Viewbox
                    {
                        Child = new Path { [!Shape.FillProperty] = icon[!TemplatedControl.ForegroundProperty], [!Path.DataProperty] = icon[!PathIcon.DataProperty] }
                    }))
                }
            };
        }
    }
}
