/*
 * Builds a modal alert window entirely in code from the public properties and returns the result
 * of the button that closed it. ShowDialog reads the properties, assembles an icon disc, a text
 * column and a button row inside a rounded accent card, and then blocks on Window.ShowDialog. Each
 * button's Click handler writes its result into a captured local and closes the window.
 * BuildButtonTemplate gives the buttons their rounded look and hover tint. The properties must be
 * set before ShowDialog is called.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SweetAlertSharp.Enums;

namespace AllaFen
{
    /// <summary>
    /// Branded alert dialog for the setup assistant. Renders into its own
    /// chrome-less, transparent (WPF-rendered) window: accent card, translucent
    /// icon disc with a glyph, 12px corner radius, drop shadow, fixed bottom gap.
    /// </summary>
    public class SetupAlert
    {
        public string Message { get; set; }
        public string Caption { get; set; }
        public SweetAlertImage MsgImage { get; set; }
        public SweetAlertButton MsgButton { get; set; }
        public string OkText { get; set; }
        public string CancelText { get; set; }

        public FlowDirection FlowDirection { get; set; }

        public SweetAlertResult ShowDialog()
        {
            // Stays Cancel whenever the window closes without a button click, for example when
            // Escape is pressed in OKCancel mode.
            SweetAlertResult result = SweetAlertResult.Cancel;
            var accent = (Color)ColorConverter.ConvertFromString("#0096FF");

            var win = new Window
            {
                WindowStyle = WindowStyle.None,
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                ShowInTaskbar = false,
                Topmost = true,
                FontFamily = new FontFamily("Segoe UI"),
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                UseLayoutRounding = true
            };
            // Application sets MainWindow to the first window created, so win itself can come back
            // here. A window cannot own itself, and WPF throws if the owner has never been shown.
            // Without a visible owner, the alert centres on the screen instead.
            var owner = Application.Current != null ? Application.Current.MainWindow : null;
            if (owner != null && owner.IsVisible && !ReferenceEquals(owner, win))
            {
                win.Owner = owner;
                win.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // Type icon disc + matching glyph color.
            Color glyphColor;
            string glyph;
            // Error and Warning get their own glyph, and every other image value falls back to
            // "i". The glyph colour is white in all cases.
            switch (MsgImage)
            {
                case SweetAlertImage.Error: glyph = "✕"; glyphColor = Colors.White; break;
                case SweetAlertImage.Warning: glyph = "!"; glyphColor = Colors.White; break;
                default: glyph = "i"; glyphColor = Colors.White; break;
            }

            var iconHost = new Grid { Width = 36, Height = 36, VerticalAlignment = VerticalAlignment.Top };
            // An alpha of 0x33 (51/255, about 20%) lays a faint white disc over the accent
            // background behind the glyph.
            iconHost.Children.Add(new System.Windows.Shapes.Ellipse
            { Fill = new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)) });
            iconHost.Children.Add(new TextBlock
            {
                Text = glyph, FontSize = 18, FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(glyphColor),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });

            var text = new StackPanel { Margin = new Thickness(14, 0, 14, 0) };
            text.Children.Add(new TextBlock
            {
                Text = Caption, FontSize = 16, FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap
            });
            text.Children.Add(new TextBlock
            {
                Text = Message, Margin = new Thickness(0, 4, 0, 0), FontSize = 13,
                Foreground = new SolidColorBrush(Color.FromArgb(0xE6, 0xFF, 0xFF, 0xFF)),
                TextWrapping = TextWrapping.Wrap
            });

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 16, 0, 0)
            };

            Button okButton = null;
            // The lambda captures result, win, buttons and okButton. The primary button gets
            // IsDefault, so Enter clicks it, and it is kept in okButton so it can take the initial
            // focus.
            Action<string, SweetAlertResult, bool> addButton = (buttonText, res, primary) =>
            {
                var b = new Button
                {
                    Content = buttonText, MinWidth = 84, Height = 30,
                    Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(14, 0, 14, 0),
                    FontSize = 13, Cursor = Cursors.Hand, IsDefault = primary,
                    Template = BuildButtonTemplate(primary, accent)
                };
                // The result is stored before Close, because the result is read only after the
                // blocking ShowDialog call returns.
                b.Click += (s, e) => { result = res; win.Close(); };
                buttons.Children.Add(b);
                if (primary) okButton = b;
            };

            // In OKCancel mode Cancel is added first, so in a right-aligned left-to-right row the
            // primary button ends up rightmost. A null or empty text falls back to "No" and "Yes".
            // Any other MsgButton value gets a single button labelled "OK" by default.
            if (MsgButton == SweetAlertButton.OKCancel)
            {
                addButton(string.IsNullOrEmpty(CancelText) ? "No" : CancelText, SweetAlertResult.Cancel, false);
                addButton(string.IsNullOrEmpty(OkText) ? "Yes" : OkText, SweetAlertResult.OK, true);
            }
            else
            {
                addButton(string.IsNullOrEmpty(OkText) ? "OK" : OkText, SweetAlertResult.OK, true);
            }

            // Card layout: icon column + text column, button row below.
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(text, 1);
            content.Children.Add(iconHost);
            content.Children.Add(text);

            // The fixed width of 396 makes long text wrap and grow the card's height, and
            // SizeToContent then fits the window around it. Setting FlowDirection here mirrors the
            // icon, text and buttons for right-to-left use.
            var panel = new StackPanel
            {
                Margin = new Thickness(22, 20, 22, 16),
                Width = 396,
                FlowDirection = FlowDirection
            };
            panel.Children.Add(content);
            panel.Children.Add(buttons);

            // The transparent margin of 16 on three sides and 26 at the bottom leaves room inside
            // the window for the drop shadow. The shadow falls downward (Direction 270), offset by
            // 3, with a blur of 16.
            var card = new Border
            {
                Margin = new Thickness(16, 16, 16, 26),
                CornerRadius = new CornerRadius(12),
                Background = new SolidColorBrush(accent),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0xBB, 0xFF, 0xFF, 0xFF)),
                BorderThickness = new Thickness(5),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    BlurRadius = 16, ShadowDepth = 3, Direction = 270, Opacity = 0.35
                },
                Child = panel
            };
            // The window has no chrome, so dragging the card is the only way to move it. The
            // ButtonState check guards DragMove, which throws unless the left button is pressed.
            card.MouseLeftButtonDown += (s, e) =>
            { if (e.ButtonState == MouseButtonState.Pressed) win.DragMove(); };

            win.Content = card;
            win.KeyDown += (s, e) =>
            {
                // Escape closes the alert only when there is a cancel choice, and the result stays
                // Cancel. In single-button mode Escape does nothing.
                if (e.Key == Key.Escape && MsgButton == SweetAlertButton.OKCancel) win.Close();
            };
            // Focus is set on Loaded because the button is not yet in a shown visual tree before
            // then.
            win.Loaded += (s, e) => { if (okButton != null) okButton.Focus(); };
            win.ShowDialog();

            return result;
        }

        /// <summary>
        /// Builds the button template in code with FrameworkElementFactory. The border is named
        /// "Bd" so that the hover setter can target it by name. A primary button gets a white fill
        /// with accent-coloured text, and the other gets a transparent fill with white text. Both
        /// get a 1px translucent white outline and 6px corners.
        /// </summary>
        static ControlTemplate BuildButtonTemplate(bool primary, Color accent)
        {
            var border = new FrameworkElementFactory(typeof(Border), "Bd");
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
            border.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            border.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF)));
            border.SetValue(Border.BackgroundProperty, primary ? Brushes.White : Brushes.Transparent);
            var content = new FrameworkElementFactory(typeof(ContentPresenter));
            content.SetValue(ContentPresenter.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            content.SetValue(ContentPresenter.VerticalAlignmentProperty, VerticalAlignment.Center);
            content.SetValue(TextElement.ForegroundProperty,
                primary ? new SolidColorBrush(accent) : Brushes.White);
            content.SetValue(TextElement.FontWeightProperty, FontWeights.SemiBold);
            border.AppendChild(content);

            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            // Hover: whitewash the outline button / surface tint for primary.
            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            // While the mouse is over the button, the fill of "Bd" changes to a pale blue tint for
            // primary or a 20% white overlay for the outline button. The trigger reverts the fill
            // when the mouse leaves.
            hover.Setters.Add(new Setter(Border.BackgroundProperty,
                primary
                    ? new SolidColorBrush(Color.FromRgb(0xE8, 0xF4, 0xFF))
                    : new SolidColorBrush(Color.FromArgb(0x33, 0xFF, 0xFF, 0xFF)), "Bd"));
            template.Triggers.Add(hover);
            return template;
        }
    }
}
