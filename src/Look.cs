/*
 * Builds shared WPF styles and small layout pieces in code. Pill and SlimSlider are created on
 * first read and cached in static fields, so every caller gets the same Style instance. Action
 * builds a new, unshared Style on each call. Pill and Action assemble their control templates from
 * FrameworkElementFactory trees whose triggers target the border named bd, while SlimSlider is
 * parsed from a XAML string. Card and Header return finished Border elements rather than styles.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace ImageViewer {
    internal static class Look {
        /// <summary>
        /// Backing field for Pill; it stays null until the first read builds the style.
        /// </summary>
        private static Style pill;

        /// <summary>
        /// Toggle style: a transparent rounded border that tints on hover, fills with the accent
        /// when checked and fades when disabled.
        /// </summary>
        public static Style Pill {
            get {
                if (pill != null) {
                    return pill;
                }
                FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
                bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
                bd.SetValue(Border.BackgroundProperty, Brushes.Transparent);
                FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
                cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
                cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
                bd.AppendChild(cp);
                ControlTemplate t = new ControlTemplate(typeof(ToggleButton));
                t.VisualTree = bd;
                Trigger over = new Trigger { Property = ToggleButton.IsMouseOverProperty, Value = true };
                // The name bd makes this setter apply to the template's Border rather than to the
                // ToggleButton itself.
                over.Setters.Add(new Setter(Border.BackgroundProperty, UI.Hover, "bd"));
                Trigger chk = new Trigger { Property = ToggleButton.IsCheckedProperty, Value = true };
                chk.Setters.Add(new Setter(Border.BackgroundProperty, UI.Accent, "bd"));
                // This setter has no target name, so it sets the ToggleButton's own Foreground. A
                // template trigger outranks the Ink setter in the style, and the presented content
                // inherits the white.
                chk.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
                Trigger dis = new Trigger { Property = ToggleButton.IsEnabledProperty, Value = false };
                dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
                // Order matters: when several triggers are true, the later one wins for the same
                // property. So a checked button under the mouse shows the accent from chk rather
                // than the hover colour from over.
                t.Triggers.Add(over);
                t.Triggers.Add(chk);
                t.Triggers.Add(dis);
                Style s = new Style(typeof(ToggleButton));
                s.Setters.Add(new Setter(Control.TemplateProperty, t));
                s.Setters.Add(new Setter(Control.ForegroundProperty, UI.Ink));
                // Clicking the toggle does not pull keyboard focus onto it.
                s.Setters.Add(new Setter(UIElement.FocusableProperty, false));
                // Sealing makes the cached instance read-only, so no caller can alter the Style
                // every other toggle shares. Adding setters after this point throws.
                s.Seal();
                pill = s;
                return pill;
            }
        }

        /// <summary>
        /// Returns a new unsealed, uncached Style on each call. With primary, the button gets an
        /// accent fill and white text; otherwise it gets a card fill, a grey border and Ink text.
        /// </summary>
        public static Style Action(bool primary) {
            FrameworkElementFactory bd = new FrameworkElementFactory(typeof(Border), "bd");
            bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            bd.SetValue(Border.BackgroundProperty, primary ? UI.Accent : UI.Card);
            bd.SetValue(Border.BorderBrushProperty, primary ? UI.Accent : UI.Brush("#CFCFCB"));
            bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            bd.AppendChild(cp);
            ControlTemplate t = new ControlTemplate(typeof(Button));
            t.VisualTree = bd;
            Trigger over = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            over.Setters.Add(new Setter(Border.BackgroundProperty, primary ? UI.Brush("#178A66") : UI.Hover, "bd"));
            Trigger press = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            press.Setters.Add(new Setter(Border.BackgroundProperty, primary ? UI.AccentInk : UI.Press, "bd"));
            Trigger dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4));
            t.Triggers.Add(over);
            // press is added after over, so it wins while the button is both hovered and pressed,
            // which a mouse press normally is.
            t.Triggers.Add(press);
            t.Triggers.Add(dis);
            Style s = new Style(typeof(Button));
            s.Setters.Add(new Setter(Control.TemplateProperty, t));
            s.Setters.Add(new Setter(Control.ForegroundProperty, primary ? Brushes.White : UI.Ink));
            s.Setters.Add(new Setter(UIElement.FocusableProperty, false));
            return s;
        }

        /// <summary>
        /// XamlReader.Parse reads this string standalone, so it must declare both namespaces
        /// itself; the x prefix is needed for x:Name. The Track must be named PART_Track because
        /// Slider looks up that part to place the thumb and handle dragging. The transparent Grid
        /// makes the whole row hit-testable, and the 3-high Border is the visible rail drawn
        /// beneath the Track. The invisible RepeatButtons on either side of the thumb step the
        /// value by LargeChange through the DecreaseLarge and IncreaseLarge commands.
        /// </summary>
        private const string SliderXaml = "<Style " +
            "xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' " +
            "xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Slider'>" +
            "<Setter Property='Focusable' Value='False'/>" +
            "<Setter Property='MinHeight' Value='20'/>" +
            "<Setter Property='Template'><Setter.Value>" +
            "<ControlTemplate TargetType='Slider'><Grid Background='Transparent'>" +
            "<Border Height='3' CornerRadius='1.5' Background='#D2D2CE' " +
            "VerticalAlignment='Center' Margin='2,0'/>" +
            "<Track x:Name='PART_Track'>" +
            "<Track.DecreaseRepeatButton><RepeatButton Command='Slider.DecreaseLarge' " +
            "Focusable='False' IsTabStop='False'><RepeatButton.Template>" +
            "<ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/>" +
            "</ControlTemplate></RepeatButton.Template></RepeatButton></Track.DecreaseRepeatButton>" +
            "<Track.IncreaseRepeatButton><RepeatButton Command='Slider.IncreaseLarge' " +
            "Focusable='False' IsTabStop='False'><RepeatButton.Template>" +
            "<ControlTemplate TargetType='RepeatButton'><Border Background='Transparent'/>" +
            "</ControlTemplate></RepeatButton.Template></RepeatButton></Track.IncreaseRepeatButton>" +
            "<Track.Thumb><Thumb Width='16' Height='16' Focusable='False'><Thumb.Template>" +
            "<ControlTemplate TargetType='Thumb'><Ellipse Fill='White' Stroke='#A4A4A0' " +
            "StrokeThickness='1.3'/></ControlTemplate></Thumb.Template></Thumb></Track.Thumb>" +
            "</Track></Grid></ControlTemplate></Setter.Value></Setter></Style>";

        /// <summary>
        /// Cache for SlimSlider; null until the first read parses it.
        /// </summary>
        private static Style slim;

        public static Style SlimSlider {
            get {
                if (slim != null) {
                    return slim;
                }
                // Parsing happens once. A malformed SliderXaml throws XamlParseException here on
                // first access; slim then stays null, so the next read tries again.
                slim = (Style) XamlReader.Parse(SliderXaml);
                return slim;
            }
        }

        // Rounded card.
        public static Border Card(UIElement child, Thickness margin, Thickness padding) {
            // Margin sits outside the rounded background, and padding sits between the background
            // and child.
            return new Border {
                Child = child,
                Background = UI.Card,
                CornerRadius = new CornerRadius(10),
                Margin = margin,
                Padding = padding
            };
        }

        // Section header band.
        public static Border Header(string title, UIElement right) {
            // The left margin of 12 insets the title, and the right margin of 4 keeps the right
            // element nearly flush.
            DockPanel row = new DockPanel { Margin = new Thickness(12, 0, 4, 0) };
            // right is added before the title because DockPanel fills the remaining space with its
            // last child. Docked right first, it keeps its own width and the title takes the rest.
            // This sets the Dock attached property on the caller's element.
            if (right != null) {
                DockPanel.SetDock(right, Dock.Right);
                row.Children.Add(right);
            }
            row.Children.Add(new TextBlock {
                Text = title,
                FontSize = 11.5,
                Foreground = UI.Sub,
                VerticalAlignment = VerticalAlignment.Center
            });
            // The band is fixed at 26 high regardless of what the title or right element measure.
            return new Border {
                Child = row,
                Background = UI.Brush("#EDEDEA"),
                Height = 26
            };
        }
    }
}
