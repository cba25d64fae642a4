using System;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Syribex.Desktop;

// A selectable, WPF-canonical text surface for the single body of a timeline message.
// Links are real, keyboard-focusable Hyperlink inlines; no arbitrary markup, embedded
// HTML or auto-navigation is accepted.
public sealed class MessageLinks : TextBlock
{
    public static readonly DependencyProperty BodyProperty = DependencyProperty.Register(
        nameof(Body), typeof(string), typeof(MessageLinks),
        new PropertyMetadata("", (sender, args) => ((MessageLinks)sender).Render(args.NewValue as string ?? "")));

    /// <summary>
    /// The lookbehind skips addresses that start inside a word or right after "@". The timeout caps
    /// the time spent on a single body.
    /// </summary>
    private static readonly Regex Links =
        new(@"(?<![\p{L}\p{N}_@])(?:https?://|www\.)[^\s<>\[\]{}""«»]+",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public string Body
    {
        get => (string)GetValue(BodyProperty);
        set => SetValue(BodyProperty, value);
    }

    private void Render(string text)
    {
        Inlines.Clear();
        var position = 0;
        foreach (Match match in Links.Matches(text))
        {
            var token = match.Value.TrimEnd('.', ',', '!', '?', ';', ':', '…');
            // A parenthetical URL must exclude its own closing paren, but a balanced
            // Wikipedia-style URL must keep it.
            var balance = token.Count(character => character == ')') - token.Count(character => character == '(');
            while (balance-- > 0 && token.EndsWith(')'))
                token = token[..^1];
            // Tokens rejected here stay in the text, because position is not advanced and the next
            // plain Run covers them.
            if (!Uri.TryCreate(token.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "https://" + token : token,
                    UriKind.Absolute, out var uri) || (uri.Scheme is not ("http" or "https")) ||
                string.IsNullOrEmpty(uri.Host) || uri.UserInfo.Length > 0)
                continue;
            Inlines.Add(new Run(text[position..match.Index]));
            var link = new Hyperlink(new Run(token)) { Foreground = Brushes.LightSkyBlue, NavigateUri = uri,
                ToolTip = uri.AbsoluteUri };
            // Ordinary user intent may open HTTP/HTTPS addresses in the default browser.
            link.RequestNavigate += (_, args) =>
            {
                args.Handled = true;
                try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
                catch (System.ComponentModel.Win32Exception) { MessageBox.Show("Не удалось открыть ссылку в браузере.", "Салом"); }
            };
            Inlines.Add(link);
            // Advances past the trimmed token only, so trimmed punctuation and parens land in the
            // following plain Run.
            position = match.Index + token.Length;
        }
        // For empty text this adds a single empty Run.
        Inlines.Add(new Run(text[position..]));
    }
}
