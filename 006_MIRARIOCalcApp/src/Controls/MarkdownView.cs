/*
 * Renders a small subset of Markdown as a vertical stack of Avalonia text controls inside a
 * vertical scroll viewer. SetMarkdown clears the stack, splits the input with SplitLines and sorts
 * each trimmed line into one kind, checked in turn: blank spacer, rule, heading, bullet, numbered
 * item, then plain paragraph. BuildParagraph and BuildBullet create the controls, and both pass
 * their text to AppendInlines, which turns **bold** and `code` spans into styled runs. The only
 * state is the stored text and the root panel, which is rebuilt in full on every call.
 */
using System.Collections.Generic;
using System.Linq;

namespace MIRARIO.Calc.App.Controls;

public sealed class MarkdownView :
    Avalonia.Controls.UserControl
{
    private readonly Avalonia.Controls.StackPanel _root;

    private string _markdown;

    public MarkdownView()
    {
        _markdown = string.Empty;

        _root = new Avalonia.Controls.StackPanel
        {
            Spacing = 1
        };
        _root.Classes.Add("mdRoot");

        // Horizontal scrolling is disabled so the panel gets the viewport width, which lets the
        // wrapping text blocks wrap instead of growing sideways.
        var host = new Avalonia.Controls.ScrollViewer
        {
            HorizontalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility =
                Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            Content = _root
        };

        Content = host;
    }

    public string Markdown => _markdown;

    public void SetMarkdown(string markdown)
    {
        // A null argument is stored as empty text, which leaves the panel with no children.
        _markdown = markdown ?? string.Empty;
        _root.Children.Clear();

        // Used only to give a "## " heading no top margin when nothing has been rendered before
        // it. Blank lines and rules do not clear this flag, so a "## " heading after only those
        // still gets margin 0.
        var firstContent = true;

        foreach (var rawLine in SplitLines(_markdown))
        {
            // Both ends are trimmed, so indentation is lost and nested list items render at the
            // same level.
            var trimmed = rawLine.TrimEnd().TrimStart();

            if (trimmed.Length == 0)
            {
                _root.Children.Add(new Avalonia.Controls.Border
                {
                    Height = 6
                });
                continue;
            }

            // Needs three or more dashes and nothing else. "--" falls through to a paragraph, and
            // "- - -" becomes a bullet.
            if (trimmed.Length >= 3 && trimmed.All(c => c == '-'))
            {
                _root.Children.Add(new Avalonia.Controls.Border
                {
                    Height = 1,
                    Margin = new Avalonia.Thickness(0, 8, 0, 8),
                    Background = new Avalonia.Media.SolidColorBrush(
                        Avalonia.Media.Color.Parse("#E5E7EB"))
                });
                continue;
            }

            // A line starting with four or more '#' matches none of the heading checks and is
            // rendered as a paragraph with the hashes kept.
            if (trimmed.StartsWith("### ", System.StringComparison.Ordinal))
            {
                _root.Children.Add(BuildParagraph(
                    trimmed.Substring(4), 13.5,
                    Avalonia.Media.FontWeight.SemiBold,
                    topMargin: 6, bottomMargin: 2));
                firstContent = false;
                continue;
            }

            if (trimmed.StartsWith("## ", System.StringComparison.Ordinal))
            {
                _root.Children.Add(BuildParagraph(
                    trimmed.Substring(3), 16,
                    Avalonia.Media.FontWeight.SemiBold,
                    topMargin: firstContent ? 0 : 14, bottomMargin: 4));
                firstContent = false;
                continue;
            }

            if (trimmed.StartsWith("# ", System.StringComparison.Ordinal))
            {
                _root.Children.Add(BuildParagraph(
                    trimmed.Substring(2), 20,
                    Avalonia.Media.FontWeight.Bold,
                    topMargin: 0, bottomMargin: 10,
                    alignment: Avalonia.Media.TextAlignment.Center));
                firstContent = false;
                continue;
            }

            // A space is required after the marker, so a line such as "**bold**" is not taken as a
            // bullet.
            if (trimmed.StartsWith("- ", System.StringComparison.Ordinal)
                || trimmed.StartsWith("* ", System.StringComparison.Ordinal))
            {
                _root.Children.Add(BuildBullet(trimmed.Substring(2), "•"));
                firstContent = false;
                continue;
            }

            // Numbered items keep their own marker text, such as "3." or "12)", instead of a
            // bullet dot.
            if (TryReadOrderedItem(trimmed, out var marker, out var itemText))
            {
                _root.Children.Add(BuildBullet(itemText, marker));
                firstContent = false;
                continue;
            }

            _root.Children.Add(BuildParagraph(
                trimmed, 13.5,
                Avalonia.Media.FontWeight.Normal,
                topMargin: 0, bottomMargin: 2));
            firstContent = false;
        }
    }

    private static Avalonia.Controls.TextBlock BuildParagraph(
        string text,
        double fontSize,
        Avalonia.Media.FontWeight weight,
        double topMargin,
        double bottomMargin,
        Avalonia.Media.TextAlignment alignment =
            Avalonia.Media.TextAlignment.Left)
    {
        var block = new Avalonia.Controls.TextBlock
        {
            FontSize = fontSize,
            FontWeight = weight,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            LineHeight = System.Math.Round(fontSize * 1.75, 1)
        };

        block.Margin = new Avalonia.Thickness(0, topMargin, 0, bottomMargin);
        block.TextAlignment = alignment;
        AppendInlines(block.Inlines, text, fontSize);
        return block;
    }

    private static Avalonia.Controls.Grid BuildBullet(string text, string marker)
    {
        // The first column is a fixed 24 units for the marker, and the body text wraps in the
        // remaining width.
        var grid = new Avalonia.Controls.Grid
        {
            ColumnDefinitions =
                new Avalonia.Controls.ColumnDefinitions("24,*"),
            Margin = new Avalonia.Thickness(0, 0, 0, 4)
        };

        var markerText = new Avalonia.Controls.TextBlock
        {
            Text = marker,
            FontSize = 13.5,
            VerticalAlignment =
                Avalonia.Layout.VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(0, 0, 0, 0),
            Foreground = new Avalonia.Media.SolidColorBrush(
                Avalonia.Media.Color.Parse("#4B5563"))
        };

        var bodyText = new Avalonia.Controls.TextBlock
        {
            FontSize = 13.5,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            LineHeight = 24
        };

        AppendInlines(bodyText.Inlines, text, 13.5);

        // Only the body is placed in column 1; the marker stays in the default column 0.
        Avalonia.Controls.Grid.SetColumn(bodyText, 1);

        grid.Children.Add(markerText);
        grid.Children.Add(bodyText);

        return grid;
    }

    /// <summary>
    /// Scans the text left to right and appends runs in order. For example, "a **b** c" gives the
    /// plain run "a ", then the bold run "b" (the closing "**" is found at index 5), then the plain
    /// run " c".
    /// </summary>
    private static void AppendInlines(
        Avalonia.Controls.Documents.InlineCollection inlines,
        string text,
        double fontSize)
    {
        if (inlines is null)
        {
            return;
        }

        var index = 0;

        while (index < text.Length)
        {
            if (text[index] == '*'
                && index + 1 < text.Length
                && text[index + 1] == '*')
            {
                var end = text.IndexOf(
                    "**", index + 2, System.StringComparison.Ordinal);

                // The search starts at index + 2, so a found match is never at 0 and this test
                // only checks that a closing "**" exists. If it does not, the '*' falls through
                // and is treated as plain text.
                if (end > 0)
                {
                    inlines.Add(new Avalonia.Controls.Documents.Run(
                        text.Substring(index + 2, end - (index + 2)))
                    {
                        FontWeight = Avalonia.Media.FontWeight.Bold
                    });

                    index = end + 2;
                    continue;
                }
            }

            if (text[index] == '`')
            {
                var end = text.IndexOf('`', index + 1);

                if (end > 0)
                {
                    inlines.Add(new Avalonia.Controls.Documents.Run(
                        text.Substring(index + 1, end - (index + 1)))
                    {
                        FontFamily = new Avalonia.Media.FontFamily(
                            "Consolas, Cascadia Mono, Microsoft YaHei UI"),
                        FontSize = fontSize - 0.5
                    });

                    index = end + 1;
                    continue;
                }
            }

            // The search starts one past the current character, so an unmatched '*' or '`' is
            // emitted as literal text. Each pass also advances by at least one character, so the
            // loop always ends.
            var next = text.IndexOfAny(
                new[] { '*', '`' }, index + 1);

            if (next < 0)
            {
                next = text.Length;
            }

            inlines.Add(new Avalonia.Controls.Documents.Run(
                text.Substring(index, next - index)));

            index = next;
        }
    }

    /// <summary>
    /// Accepts one or more ASCII digits, then '.' or ')', then a space. For example, "12) Item"
    /// gives the marker "12)" and the text "Item". "3." is rejected by the length check, because
    /// the line was already trimmed and no space can follow.
    /// </summary>
    private static bool TryReadOrderedItem(
        string trimmed,
        out string marker,
        out string text)
    {
        marker = string.Empty;
        text = string.Empty;

        var digitsEnd = 0;

        while (digitsEnd < trimmed.Length
            && char.IsAsciiDigit(trimmed[digitsEnd]))
        {
            digitsEnd++;
        }

        if (digitsEnd == 0 || digitsEnd + 1 >= trimmed.Length)
        {
            return false;
        }

        var delimiter = trimmed[digitsEnd];

        if (delimiter != ')' && delimiter != '.')
        {
            return false;
        }

        if (trimmed[digitsEnd + 1] != ' ')
        {
            return false;
        }

        marker = trimmed.Substring(0, digitsEnd + 1);
        // Any extra spaces after the delimiter are dropped from the item text.
        text = trimmed.Substring(digitsEnd + 2).TrimStart();
        return true;
    }

    /// <summary>
    /// Treats "\r\n", a lone "\r" and "\n" each as a single line break. For example, "a\r\n\nb"
    /// yields "a", "", "b". A trailing break adds no final empty line, and empty input yields no
    /// lines.
    /// </summary>
    private static IEnumerable<string> SplitLines(string text)
    {
        var start = 0;

        for (var i = 0; i < text.Length; i++)
        {
            if (text[i] == '\r')
            {
                yield return text.Substring(start, i - start);

                if (i + 1 < text.Length && text[i + 1] == '\n')
                {
                    // Skips the '\n' of a "\r\n" pair so that it does not produce an extra empty
                    // line.
                    i++;
                }

                start = i + 1;
                continue;
            }

            if (text[i] == '\n')
            {
                yield return text.Substring(start, i - start);
                start = i + 1;
            }
        }

        if (start < text.Length)
        {
            yield return text.Substring(start);
        }
    }
}
