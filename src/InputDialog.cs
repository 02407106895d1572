/*
 * Builds two modal right-to-left prompt windows in code, with no XAML, owned by and centred on a
 * given window. The windows are coloured from the brushes that App.ApplyTheme places in the
 * application resources. Ask edits a prefilled line of text. AskCode takes a short code and
 * rewrites it through Core.Codes.Normalize on every keystroke. Each returns null when the user
 * cancels or closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

namespace SelnoMex
{
    public static class InputDialog
    {
        public static string? Ask(Window owner, string title, string label, string value)
        {
            // Brushes and styles are read from the resources once, when the window is built, so a
            // theme switch while the dialog is open won't recolour it.
            var win = new Window { Title = title, Owner = owner, Width = 380, SizeToContent = SizeToContent.Height,
                                   WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                                   FlowDirection = FlowDirection.RightToLeft, Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Bg"] };
            // MaxLength only limits typing, so a prefilled value longer than 40 characters still
            // shows in full.
            var tb = new TextBox { Text = value, Margin = new Thickness(0,8,0,14), Padding = new Thickness(8,6,8,6), FontSize = 14, MaxLength = 40,
                Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Card2"],
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Ink"],
                BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Line"] };
            string? result = null;
            var ok = new Button { Content = "حفظ", Style = (Style)System.Windows.Application.Current.Resources["BtnAc"], IsDefault = true, MinWidth = 90 };
            var cancel = new Button { Content = "إلغاء", Style = (Style)System.Windows.Application.Current.Resources["Btn"], IsCancel = true, MinWidth = 90, Margin = new Thickness(8,0,0,0) };
            // Setting DialogResult closes the window. The result is only assigned here, so Escape
            // (IsCancel) or closing the window leaves it null. Trimmed whitespace can still yield
            // an empty string.
            ok.Click += (_, __) => { result = tb.Text.Trim(); win.DialogResult = true; };
            win.Content = new StackPanel { Margin = new Thickness(20), Children = {
                new TextBlock { Text = label, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Mut"] }, tb,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Children = { ok, cancel } }
            } };
            // Selecting all lets the first keystroke replace the prefilled value.
            win.Loaded += (_, __) => { tb.Focus(); tb.SelectAll(); };
            return win.ShowDialog() == true ? result : null;
        }

        /// <summary>حقل إدخال رمز القسمة (6 حروف/أرقام).</summary>
        public static string? AskCode(Window owner, string title, string label)
        {
            var win = new Window { Title = title, Owner = owner, Width = 420, SizeToContent = SizeToContent.Height,
                                   WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize,
                                   FlowDirection = FlowDirection.RightToLeft, Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Bg"] };
            // Left-to-right layout with an en-US language keeps the code reading left to right
            // inside the right-to-left window. The Number input scope hints the touch keyboard.
            var tb = new TextBox { Margin = new Thickness(0,12,0,16), Padding = new Thickness(10,10,10,10), FontSize = 32,
                FontWeight = FontWeights.SemiBold, FontFamily = new System.Windows.Media.FontFamily("Segoe UI"), MaxLength = 8,
                TextAlignment = TextAlignment.Center, FlowDirection = FlowDirection.LeftToRight,
                Language = XmlLanguage.GetLanguage("en-US"),
                Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Card2"],
                Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Ink"],
                BorderBrush = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Line"],
                InputScope = new System.Windows.Input.InputScope { Names = { new System.Windows.Input.InputScopeName(
                    System.Windows.Input.InputScopeNameValue.Number) } } };
            tb.TextChanged += (_, __) =>
            {
                var t = Core.Codes.Normalize(tb.Text);
                // MaxLength 8 caps the raw typing, while the stored code is cut to 6 after
                // normalizing.
                if (t.Length > 6) t = t.Substring(0, 6);
                // Assigning Text raises TextChanged again. The nested call stops once normalizing
                // leaves the text unchanged, and the check also avoids moving the caret when no
                // change is needed.
                if (t != tb.Text)
                {
                    int c = tb.CaretIndex;
                    tb.Text = t;
                    // Clamped because the text may have shrunk: a caret at 7 after a seventh
                    // character is typed becomes 6 once the text is cut to six.
                    tb.CaretIndex = Math.Min(t.Length, c);
                }
            };
            string? result = null;
            var ok = new Button { Content = "تأكيد", Style = (Style)System.Windows.Application.Current.Resources["BtnAc"], IsDefault = true, MinWidth = 110, MinHeight = 44 };
            var cancel = new Button { Content = "إلغاء", Style = (Style)System.Windows.Application.Current.Resources["Btn"], IsCancel = true, MinWidth = 90, MinHeight = 44, Margin = new Thickness(8,0,0,0) };
            // Normalizes again at confirm time rather than reusing the box's text unchanged.
            ok.Click += (_, __) => { result = Core.Codes.Normalize(tb.Text); win.DialogResult = true; };
            win.Content = new StackPanel { Margin = new Thickness(22), Children = {
                new TextBlock { Text = label, Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["Mut"], TextWrapping = TextWrapping.Wrap, FontSize = 15 }, tb,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Children = { ok, cancel } }
            } };
            win.Loaded += (_, __) => tb.Focus();
            // An empty code is returned as null, the same as a cancel, so callers only need to
            // check for null.
            return (win.ShowDialog() == true && !string.IsNullOrEmpty(result)) ? result : null;
        }
    }
}
