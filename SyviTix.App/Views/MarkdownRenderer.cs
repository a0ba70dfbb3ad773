/*
 * Converts a markdown string into a WPF FlowDocument in one forward pass over its lines. Render
 * tests each line against block forms in a fixed order: blank, fence, heading, rule, quote, table,
 * list. Anything else gathers into a pending paragraph, which is flushed before any other block is
 * added. Multi-line blocks advance the shared line index themselves and leave it where the loop's
 * own increment resumes correctly. Text in every block goes through AddInlines, and headings are
 * returned with their Block so callers can build an outline that targets them.
 */
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using SyviTix.App.ViewModels;

namespace SyviTix.App.Views;

/// <summary>Renders markdown into a styled <see cref="FlowDocument"/> with no
/// third-party control: headings, paragraphs, fenced code, tables, lists (nested),
/// block quotes, rules, and inline code / bold / italic / links. Links to anything
/// other than http(s) get no click action, so the app can never be steered at an
/// arbitrary scheme or local path.</summary>
public static class MarkdownRenderer
{
    /// <summary>
    /// At each position the alternatives are tried left to right: code spans beat bold, bold beats
    /// links, links beat italics. The italic form rejects a star touching a word character or
    /// another star, or followed by whitespace, so "2 * 3 * 4" and "a*b*c" stay literal.
    /// </summary>
    private static readonly Regex InlineRx = new(
        @"(?<code>`[^`]+`)|(?<bold>\*\*(?<b>.+?)\*\*)|(?<link>\[(?<lt>[^\]]+)\]\((?<lu>[^)\s]+)\))|(?<em>(?<![\w*])\*(?<e>[^*\s][^*]*?)\*(?![\w*]))",
        RegexOptions.Compiled);

    /// <summary>
    /// Both list patterns run on the untrimmed line, so the indent group measures leading
    /// whitespace for nesting.
    /// </summary>
    private static readonly Regex Bullet = new(@"^(?<indent>\s*)[-*+]\s+(?<text>.*)$", RegexOptions.Compiled);
    private static readonly Regex Numbered = new(@"^(?<indent>\s*)\d+[.)]\s+(?<text>.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Trailing hashes are dropped, so "## Setup ##" gives level 2 and text "Setup". Seven or more
    /// hashes fail the match and fall through as plain text.
    /// </summary>
    private static readonly Regex Heading = new(@"^(?<hashes>#{1,6})\s+(?<text>.+?)(?:\s+#+)?\s*$", RegexOptions.Compiled);

    public static FlowDocument Render(
        string markdown,
        FrameworkElement host,
        out List<MarkdownHeading> headings)
    {
        // Theme tokens come from the host's resources, with fallbacks.
        var ink = Dyn<Brush>("Ink", Brushes.Black, host);
        var muted = Dyn<Brush>("Muted", Brushes.Gray, host);
        var accent = Dyn<Brush>("Accent", Brushes.SlateBlue, host);
        var lineBrush = Dyn<Brush>("Line", Brushes.LightGray, host);
        var accentSoft = Dyn<Brush>("AccentSoft", Brushes.Lavender, host);
        var mono = Dyn<FontFamily>("MonoFont", new FontFamily("Consolas"), host);
        // The code background is a fixed colour, not a theme resource. All looked-up values are
        // captured once, at render time.
        var codeBg = new SolidColorBrush(Color.FromRgb(241, 245, 249));

        var doc = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 14,
            Foreground = ink,
            Background = Brushes.Transparent,
            PagePadding = new Thickness(0),
            LineHeight = 22,
            TextAlignment = TextAlignment.Left,
        };
        headings = new List<MarkdownHeading>();

        // Normalising CRLF matters for the parts that keep raw lines, namely fenced code and list
        // indentation; elsewhere Trim would drop a stray carriage return anyway.
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var para = new StringBuilder();

        // Every block branch calls this first, so text written before a block lands before it in
        // the document rather than after.
        void FlushPara()
        {
            if (para.Length == 0) return;
            var p = new Paragraph { Margin = new Thickness(0, 0, 0, 12) };
            AddInlines(p.Inlines, para.ToString().Trim(), mono, codeBg, accent);
            doc.Blocks.Add(p);
            para.Clear();
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i];
            var line = raw.Trim();

            if (line.Length == 0)
            {
                FlushPara();
                continue;
            }

            // Fenced code.
            if (line.StartsWith("```"))
            {
                FlushPara();
                var code = new StringBuilder();
                // Skips the opening fence, ignoring any language tag after it. Code lines are kept
                // untrimmed so their indentation survives. The while loop stops on the closing
                // fence, which the for loop's increment then skips. An unclosed fence takes
                // everything to the end of the input.
                i++;
                while (i < lines.Length && !lines[i].Trim().StartsWith("```"))
                {
                    code.Append(code.Length > 0 ? "\n" : "").Append(lines[i]);
                    i++;
                }

                doc.Blocks.Add(new Paragraph(new Run(code.ToString()))
                {
                    FontFamily = mono,
                    FontSize = 12.5,
                    LineHeight = 19,
                    Background = codeBg,
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 14),
                    BorderBrush = lineBrush,
                    BorderThickness = new Thickness(1),
                });
                continue;
            }

            // Headings.
            var h = Heading.Match(line);
            if (h.Success)
            {
                FlushPara();
                // The level is the hash count. Levels 1 and 2 are semibold and deeper ones bold,
                // and levels 4 to 6 share one size.
                var level = h.Groups["hashes"].Length;
                var text = h.Groups["text"].Value;
                var p = new Paragraph
                {
                    FontWeight = level <= 2 ? FontWeights.SemiBold : FontWeights.Bold,
                    FontSize = level switch { 1 => 28, 2 => 21, 3 => 16.5, _ => 14.5 },
                    Margin = level switch { 1 => new Thickness(0, 0, 0, 10), 2 => new Thickness(0, 22, 0, 10), _ => new Thickness(0, 14, 0, 6) },
                    LineHeight = level switch { 1 => 34, 2 => 28, _ => 22 },
                };
                AddInlines(p.Inlines, text, mono, codeBg, accent);
                if (level == 2)
                {
                    p.BorderBrush = lineBrush;
                    p.BorderThickness = new Thickness(0, 0, 0, 1);
                    p.Padding = new Thickness(0, 0, 0, 6);
                }

                doc.Blocks.Add(p);
                // The outline receives plain text with inline marks removed, plus the Paragraph
                // itself as the scroll target.
                headings.Add(new MarkdownHeading(level, StripInline(text), p));
                continue;
            }

            // Horizontal rule.
            if (Regex.IsMatch(line, @"^(-{3,}|\*{3,}|_{3,})$"))
            {
                // This runs after headings and before lists, so "---" and "***" become rules.
                // Neither matches a list pattern, because a marker must be followed by whitespace.
                FlushPara();
                doc.Blocks.Add(new BlockUIContainer(new System.Windows.Shapes.Rectangle
                {
                    Height = 1,
                    Fill = lineBrush,
                    Margin = new Thickness(0, 8, 0, 16),
                }));
                continue;
            }

            // Block quote.
            if (line.StartsWith('>'))
            {
                FlushPara();
                var q = new StringBuilder();
                // Joins consecutive quoted lines with spaces into one paragraph. TrimStart removes
                // every leading '>', so nested quote levels are flattened.
                while (i < lines.Length && lines[i].Trim().StartsWith('>'))
                {
                    q.Append(' ').Append(lines[i].Trim().TrimStart('>').Trim());
                    i++;
                }

                // The while loop stopped on the first non-quote line; stepping back one lets the
                // for loop's increment land on that line.
                i--;
                var p = new Paragraph
                {
                    Background = accentSoft,
                    BorderBrush = accent,
                    BorderThickness = new Thickness(3, 0, 0, 0),
                    Padding = new Thickness(14, 10, 14, 10),
                    Margin = new Thickness(0, 0, 0, 14),
                };
                AddInlines(p.Inlines, q.ToString().Trim(), mono, codeBg, accent);
                doc.Blocks.Add(p);
                continue;
            }

            // Table (header row followed by a separator row).
            if (line.StartsWith('|') && i + 1 < lines.Length &&
                Regex.IsMatch(lines[i + 1].Trim(), @"^\|?\s*:?-{2,}"))
            {
                // A table starts only at a '|' line whose next line looks like a separator, such
                // as "|---|:--|". Otherwise, pipe lines fall through to paragraph text.
                FlushPara();
                var rows = new List<string[]>();
                while (i < lines.Length && lines[i].Trim().StartsWith('|'))
                {
                    // Only the separator right after the header is skipped; a similar line further
                    // down becomes a data row.
                    if (rows.Count == 1 && Regex.IsMatch(lines[i].Trim(), @"^\|?[\s:|-]+$"))
                    {
                        i++;
                        continue;
                    }

                    // Outer pipes are trimmed before splitting, so "| a | b |" yields the cells
                    // "a" and "b".
                    rows.Add(lines[i].Trim().Trim('|').Split('|').Select(c => c.Trim()).ToArray());
                    i++;
                }

                // Stepping back, as for quotes, lets the line that ended the table be examined
                // next.
                i--;
                doc.Blocks.Add(BuildTable(rows, mono, codeBg, accent, lineBrush, muted));
                continue;
            }

            // List.
            if (Bullet.IsMatch(raw) || Numbered.IsMatch(raw))
            {
                // The list test used the raw line, so an indented bullet is still recognised, and
                // its indent becomes the list's base depth.
                FlushPara();
                doc.Blocks.Add(BuildList(lines, ref i, mono, codeBg, accent));
                continue;
            }

            // Everything else accumulates into the current paragraph.
            para.Append(' ').Append(line);
        }

        FlushPara();
        return doc;
    }

    /// <summary>
    /// Builds one list level starting at lines[i] and recurses for deeper items. When it stops on a
    /// line that belongs to the caller, it steps i back one so the caller's next increment returns
    /// to that line.
    /// </summary>
    private static List BuildList(
        string[] lines,
        ref int i,
        FontFamily mono,
        Brush codeBg,
        Brush accent)
    {
        // Only the first item decides the marker style. Later items at the same depth join this
        // list in either form, and Decimal markers count from one whatever digits were written.
        var numbered = Numbered.IsMatch(lines[i]);
        var baseIndent = Indent(lines[i]);
        var list = new List { MarkerStyle = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(22, 0, 0, 0) };
        ListItem? item = null;

        while (i < lines.Length)
        {
            var raw = lines[i];
            if (raw.Trim().Length == 0)
            {
                // A blank line ends the list only if what follows isn't another
                // bullet at this depth or deeper.
                if (i + 1 < lines.Length && (Bullet.IsMatch(lines[i + 1]) || Numbered.IsMatch(lines[i + 1])) &&
                    Indent(lines[i + 1]) >= baseIndent)
                {
                    // Example: "- a", a blank line, then "- b" stays one list, and the blank line
                    // is skipped.
                    i++;
                    continue;
                }

                // Breaking here leaves i on the blank line, which the caller's increment then
                // moves past.
                break;
            }

            var match = Bullet.Match(raw);
            if (!match.Success)
            {
                match = Numbered.Match(raw);
            }

            if (match.Success)
            {
                var indent = match.Groups["indent"].Length;
                if (indent > baseIndent && item is not null)
                {
                    // The nested call returns with i on its last consumed line or on the blank
                    // line that ended it, so the increment below moves on.
                    var nested = BuildList(lines, ref i, mono, codeBg, accent);
                    nested.Margin = new Thickness(0, 2, 0, 2);
                    item.Blocks.Add(nested);
                    i++;
                    continue;
                }

                if (indent < baseIndent)
                {
                    // A shallower marker belongs to an enclosing list; stepping back lets the
                    // parent process it.
                    i--;
                    break;
                }

                var p = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
                AddInlines(p.Inlines, match.Groups["text"].Value, mono, codeBg, accent);
                item = new ListItem(p);
                list.ListItems.Add(item);
                i++;
                continue;
            }

            // A wrapped line of the current item.
            if (item is not null && Indent(raw) > baseIndent && item.Blocks.LastBlock is Paragraph last)
            {
                // Continuation text must be indented past the base depth and can only extend a
                // Paragraph. Once a nested list has been appended to the item, such a line ends
                // the list instead.
                last.Inlines.Add(new Run(" "));
                AddInlines(last.Inlines, raw.Trim(), mono, codeBg, accent);
                i++;
                continue;
            }

            // Any other line ends the list and is handed back to the caller.
            i--;
            break;
        }

        return list;
    }

    private static Table BuildTable(
        List<string[]> rows,
        FontFamily mono,
        Brush codeBg,
        Brush accent,
        Brush line,
        Brush muted)
    {
        // The widest row sets the column count, and shorter rows are padded with empty cells
        // below. The list of rows is never empty here, because the header line is always added.
        var columns = rows.Max(r => r.Length);
        // The table draws only its top and left edges and each cell only its right and bottom, so
        // no border line is drawn twice.
        var table = new Table { CellSpacing = 0, Margin = new Thickness(0, 0, 0, 14), BorderBrush = line, BorderThickness = new Thickness(1, 1, 0, 0) };
        for (var c = 0; c < columns; c++)
        {
            table.Columns.Add(new TableColumn());
        }

        var group = new TableRowGroup();
        for (var r = 0; r < rows.Count; r++)
        {
            var row = new TableRow();
            // Only the first row, the header, gets the tinted background and semibold weight.
            if (r == 0)
            {
                row.Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));
                row.FontWeight = FontWeights.SemiBold;
            }

            for (var c = 0; c < columns; c++)
            {
                var p = new Paragraph { Margin = new Thickness(0), FontSize = 13 };
                AddInlines(p.Inlines, c < rows[r].Length ? rows[r][c] : "", mono, codeBg, accent);
                row.Cells.Add(new TableCell(p)
                {
                    Padding = new Thickness(10, 6, 10, 6),
                    BorderBrush = line,
                    BorderThickness = new Thickness(0, 0, 1, 1),
                });
            }

            group.Rows.Add(row);
        }

        table.RowGroups.Add(group);
        return table;
    }

    private static void AddInlines(
        InlineCollection target,
        string text,
        FontFamily mono,
        Brush codeBg,
        Brush accent)
    {
        // i marks where the last match ended, and text between matches becomes plain runs.
        // Example: "Run **fast** now" gives a Run "Run ", a Bold holding "fast", and a Run " now".
        var i = 0;
        foreach (Match m in InlineRx.Matches(text))
        {
            if (m.Index > i)
            {
                target.Add(new Run(text[i..m.Index]));
            }

            if (m.Groups["code"].Success)
            {
                target.Add(new Run(m.Value.Trim('`'))
                {
                    FontFamily = mono,
                    FontSize = 12.5,
                    Background = codeBg,
                });
            }
            else if (m.Groups["bold"].Success)
            {
                var b = new Bold();
                // Bold, italic and link text are parsed again recursively, so "**see `x`**" yields
                // a Bold containing a monospace Run.
                AddInlines(b.Inlines, m.Groups["b"].Value, mono, codeBg, accent);
                target.Add(b);
            }
            else if (m.Groups["em"].Success)
            {
                var em = new Italic();
                AddInlines(em.Inlines, m.Groups["e"].Value, mono, codeBg, accent);
                target.Add(em);
            }
            else if (m.Groups["link"].Success)
            {
                var url = m.Groups["lu"].Value;
                var link = new Hyperlink { Foreground = accent, Cursor = Cursors.Hand, ToolTip = url };
                AddInlines(link.Inlines, m.Groups["lt"].Value, mono, codeBg, accent);
                // Links that fail this test still render in the accent colour and show their URL
                // as a tooltip.
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                    (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    link.Click += (_, _) => Ui.Open(uri.AbsoluteUri);
                }

                target.Add(link);
            }

            i = m.Index + m.Length;
        }

        if (i < text.Length)
        {
            target.Add(new Run(text[i..]));
        }
    }

    /// <summary>Reduces inline markdown to the plain words, for the outline entries.</summary>
    private static string StripInline(string text)
    {
        // Example: "Install **now** with `cli`" becomes "Install now with cli", and a link keeps
        // only its label.
        return InlineRx.Replace(text, m =>
            m.Groups["b"].Success ? m.Groups["b"].Value :
            m.Groups["e"].Success ? m.Groups["e"].Value :
            m.Groups["lt"].Success ? m.Groups["lt"].Value :
            m.Value.Trim('`'));
    }

    private static int Indent(string line)
    {
        // Counts leading whitespace characters, so a tab weighs the same as one space when
        // comparing list depths.
        return line.Length - line.TrimStart().Length;
    }

    private static T Dyn<T>(string key, T fallback, FrameworkElement host) where T : class
    {
        // A missing key and a resource of another type both fall back to the default.
        return host.TryFindResource(key) as T ?? fallback;
    }
}

/// <summary>One heading in the rendered document, for the page outline.</summary>
public sealed record MarkdownHeading(int Level, string Text, Block Target);
