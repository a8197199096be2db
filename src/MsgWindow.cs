/*
 * Builds a borderless prompt that stands in for MessageBox. The constructor assembles three parts:
 * a draggable title bar with a close button, a body with an optional icon and wrapped text, and a
 * button bar derived from the MessageBoxButton set. Result is preset to the dismiss value, so
 * closing by X or Escape leaves it unchanged. Button clicks and Enter, Space, Y and N overwrite it
 * before Close. The button-building loop fills enterResult and the made map, and the key handler
 * reads both.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;

namespace ImageViewer
{
    /// <summary>테두리 없는 메시지 창 — MessageBox 대신 한국어 버튼으로 묻는다.
    /// X·Esc로 닫으면 취소가 있을 땐 Cancel, 아니요가 있을 땐 No, 그 외엔 OK가 결과.</summary>
    sealed class MsgWindow : Window
    {
        // 내장 Lucide 24px 아이콘 — 종류별
        const string IcoQuestion = "M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M9.09 9a3 3 0 0 1 5.83 1c0 2-3 3-3 3 M12 17h0.01";
        const string IcoWarning = "M10.29 3.86L1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z M12 9v4 M12 17h0.01";
        const string IcoError = "M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M15 9l-6 6 M9 9l6 6";
        const string IcoInfo = "M22 12a10 10 0 1 1-20 0a10 10 0 1 1 20 0z M12 16v-4 M12 8h0.01";

        /// <summary>
        /// Holds the caller-visible answer. Read it after the window has closed.
        /// </summary>
        public MessageBoxResult Result = MessageBoxResult.None;
        MessageBoxResult enterResult;
        /// <summary>
        /// Maps each created result to its button. The key handler uses it to find the focused
        /// button and to check whether Yes or No exists.
        /// </summary>
        readonly Dictionary<MessageBoxResult, Button> made = new Dictionary<MessageBoxResult, Button>();

        public MsgWindow(Window owner, string text, string caption,
                         MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult def)
        {
            // WPF throws when Owner is set to a window that has never been shown. A null or
            // unshown owner is therefore skipped, and the window falls back to screen centering.
            if (owner != null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
                Owner = owner;
            // A null caption falls back to a localized default through L.T.
            Title = caption ?? L.T("브릭뷰");
            FontFamily = UI.Text;
            FontSize = 12.5;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Background = UI.Card;
            Focusable = true;

            // This custom title bar replaces the system chrome that WindowStyle.None removes.
            DockPanel title = new DockPanel { Height = 36, Background = UI.Brush("#EFEFEC") };
            FlatButton x = new FlatButton("M18 6L6 18 M6 6l12 12", null, 12, false, false);
            x.Margin = new Thickness(0, 0, 6, 0);
            x.VerticalAlignment = VerticalAlignment.Center;
            x.ToolTip = L.T("닫기");
            x.Click += delegate { Close(); };
            DockPanel.SetDock(x, Dock.Right);
            title.Children.Add(x);
            title.Children.Add(new TextBlock
            {
                Text = Title, Foreground = UI.Ink, FontSize = 12.5,
                FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16, 0, 0, 1)
            });
            // DragMove throws InvalidOperationException when the left button is no longer down,
            // and the empty catch discards that.
            title.MouseLeftButtonDown += delegate { try { DragMove(); } catch { } };

            DockPanel body = new DockPanel { Margin = new Thickness(22, 20, 24, 4) };
            string glyph = null;
            Brush glyphBrush = UI.Accent;
            // Warning, Error, Stop and Information are aliases of these enum values, so they match
            // too. None leaves glyph null, so no icon is docked.
            switch (image)
            {
                case MessageBoxImage.Question: glyph = IcoQuestion; break;
                case MessageBoxImage.Exclamation: glyph = IcoWarning; glyphBrush = UI.Brush("#D98A00"); break;
                case MessageBoxImage.Hand: glyph = IcoError; glyphBrush = UI.Brush("#C0392B"); break;
                case MessageBoxImage.Asterisk: glyph = IcoInfo; break;
            }
            if (glyph != null)
            {
                Viewbox ic = Ico.Small(glyph, 26, new Thickness(0, 0, 14, 0), glyphBrush);
                ic.VerticalAlignment = VerticalAlignment.Top;
                DockPanel.SetDock(ic, Dock.Left);
                body.Children.Add(ic);
            }
            // MaxWidth makes long messages wrap, and SizeToContent then grows the window's height.
            body.Children.Add(new TextBlock
            {
                Text = text ?? "", Foreground = UI.Ink, TextWrapping = TextWrapping.Wrap,
                LineHeight = 20, MaxWidth = 440, MinWidth = 230, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0)
            });

            StackPanel bar = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(22, 18, 20, 18)
            };
            MessageBoxResult[] opts;
            switch (buttons)
            {
                case MessageBoxButton.OKCancel: opts = new[] { MessageBoxResult.OK, MessageBoxResult.Cancel }; break;
                case MessageBoxButton.YesNo: opts = new[] { MessageBoxResult.Yes, MessageBoxResult.No }; break;
                case MessageBoxButton.YesNoCancel: opts = new[] { MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel }; break;
                default: opts = new[] { MessageBoxResult.OK }; break;
            }
            // Enter falls back to the first button when def is not offered. For example, YesNo
            // with def Cancel gives Yes.
            enterResult = Array.IndexOf(opts, def) >= 0 ? def : opts[0];
            // Sets the dismiss value: Cancel if offered, else No, else OK. YesNo gives No,
            // OKCancel gives Cancel and OK gives OK.
            Result = Array.IndexOf(opts, MessageBoxResult.Cancel) >= 0 ? MessageBoxResult.Cancel
                   : (Array.IndexOf(opts, MessageBoxResult.No) >= 0 ? MessageBoxResult.No : MessageBoxResult.OK);
            foreach (MessageBoxResult o in opts)
            {
                // Each Click handler captures its own result value.
                MessageBoxResult which = o;
                string label;
                switch (o)
                {
                    case MessageBoxResult.Yes: label = L.T("예"); break;
                    case MessageBoxResult.No: label = L.T("아니요"); break;
                    case MessageBoxResult.Cancel: label = L.T("취소"); break;
                    default: label = L.T("확인"); break;
                }
                // Look.Action receives whether this button is the Enter default.
                Button b = new Button
                {
                    Content = label, MinWidth = 88, Height = 32, Padding = new Thickness(14, 0, 14, 0),
                    Style = Look.Action(o == enterResult),
                    Margin = new Thickness(8, 0, 0, 0)
                };
                b.Click += delegate { Result = which; Close(); };
                made[o] = b;
                bar.Children.Add(b);
            }

            DockPanel root = new DockPanel();
            DockPanel.SetDock(title, Dock.Top);
            DockPanel.SetDock(bar, Dock.Bottom);
            root.Children.Add(title);
            root.Children.Add(bar);
            // The body is added last so that DockPanel's last-child fill gives it the space
            // between the title and the bar.
            root.Children.Add(body);
            Content = new Border
            {
                Child = root, BorderBrush = UI.Brush("#B9B9B4"), BorderThickness = new Thickness(1), MinWidth = 330
            };

            // Focusing the window itself lets PreviewKeyDown see keys even before any button has
            // focus.
            Loaded += delegate { Activate(); this.Focus(); };
            PreviewKeyDown += delegate(object o, KeyEventArgs e)
            {
                MessageBoxResult? hit = null;
                // A keyboard-focused button overrides enterResult. With YesNo and Tab moved to No,
                // Enter yields No rather than Yes.
                if (e.Key == Key.Return || e.Key == Key.Space)
                {
                    hit = enterResult;
                    foreach (KeyValuePair<MessageBoxResult, Button> kv in made)
                        if (kv.Value.IsKeyboardFocused) hit = kv.Key;
                }
                else if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
                else if (e.Key == Key.Y && made.ContainsKey(MessageBoxResult.Yes)) hit = MessageBoxResult.Yes;
                else if (e.Key == Key.N && made.ContainsKey(MessageBoxResult.No)) hit = MessageBoxResult.No;
                // Unmatched keys, such as Y when no Yes button exists, pass through unhandled.
                if (!hit.HasValue) return;
                Result = hit.Value; e.Handled = true; Close();
            };
        }
    }
}
