/*
 * Converts a help topic into a WPF FlowDocument. The document holds the title, then the body
 * markdown split line by line into heading, paragraph, list and quote records and rendered as
 * styled blocks, then an optional bullet list of related topics. Text inside paragraphs, list
 * items and quotes is scanned for **bold** spans and [label](target) links. Links are clickable
 * only when a topic callback is supplied, and a click hands the topic id back to the caller. Block
 * parsing is lazy, so each block is produced as Build enumerates it.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using NorlaVia.Application.Help;

namespace NorlaVia.Desktop.Help;

public static class HelpFlowDocumentBuilder
{
    /// <summary>
    /// When onTopicLink is null, every link label renders as plain text. When resolveRelatedTitle
    /// is null or returns null for an id, the raw id is shown instead.
    /// </summary>
    public static FlowDocument Build(
        HelpTopic topic,
        Action<string>? onTopicLink = null,
        Func<string, string?>? resolveRelatedTitle = null)
    {
        // An infinite ColumnWidth keeps the FlowDocument in one column, however wide the viewer
        // is.
        var document = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontSize = 14,
            TextAlignment = TextAlignment.Left,
            ColumnWidth = double.PositiveInfinity
        };

        // The title is 26pt, larger than any body heading (22, 18 or 15), so it stays the top of
        // the hierarchy.
        document.Blocks.Add(new Paragraph(new Run(topic.Title))
        {
            FontSize = 26,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 12)
        });

        foreach (var block in ParseBlocks(topic.BodyMarkdown))
        {
            // There is one case for each of the four block records, so every parsed block is
            // rendered.
            switch (block)
            {
                case HeadingBlock heading:
                    document.Blocks.Add(CreateHeading(heading));
                    break;
                case ParagraphBlock paragraph:
                    document.Blocks.Add(CreateParagraph(paragraph.Text, onTopicLink));
                    break;
                case ListBlock list:
                    document.Blocks.Add(CreateList(list, onTopicLink));
                    break;
                case QuoteBlock quote:
                    document.Blocks.Add(CreateQuote(quote.Text, onTopicLink));
                    break;
            }
        }

        // The related-topics section, with its level-2 heading, is added only when the topic lists
        // at least one related id.
        if (topic.RelatedTopics.Count > 0)
        {
            document.Blocks.Add(CreateHeading(new HeadingBlock(2, "Powiązane tematy")));

            var list = new List
            {
                MarkerStyle = TextMarkerStyle.Disc,
                Margin = new Thickness(0, 0, 0, 12)
            };
            foreach (var relatedId in topic.RelatedTopics)
            {
                var label = resolveRelatedTitle?.Invoke(relatedId) ?? relatedId;
                var item = new ListItem();
                var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 4) };
                if (onTopicLink is not null)
                {
                    var link = new Hyperlink(new Run(label));
                    var captured = relatedId;
                    link.Click += (_, _) => onTopicLink(captured);
                    paragraph.Inlines.Add(link);
                }
                else
                {
                    paragraph.Inlines.Add(new Run(label));
                }

                item.Blocks.Add(paragraph);
                list.ListItems.Add(item);
            }

            document.Blocks.Add(list);
        }

        return document;
    }

    private static Paragraph CreateHeading(HeadingBlock heading)
    {
        // Level 1 gives 22pt, level 2 gives 18pt, and any other level gives 15pt. Only levels 1 to
        // 3 come out of ParseBlocks.
        var size = heading.Level switch { 1 => 22, 2 => 18, _ => 15 };
        return new Paragraph(new Run(heading.Text))
        {
            FontSize = size,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, heading.Level == 1 ? 8 : 16, 0, 8)
        };
    }

    private static Paragraph CreateParagraph(string text, Action<string>? onTopicLink)
    {
        var paragraph = new Paragraph
        {
            Margin = new Thickness(0, 0, 0, 10),
            LineHeight = 22
        };
        AddInlines(paragraph.Inlines, text, onTopicLink);
        return paragraph;
    }

    private static Paragraph CreateQuote(string text, Action<string>? onTopicLink)
    {
        // Starts from an ordinary body paragraph so the inline parsing is the same. It then
        // replaces the margin and adds padding and a 3-unit left border.
        var paragraph = CreateParagraph(text, onTopicLink);
        paragraph.Padding = new Thickness(12, 8, 12, 8);
        paragraph.BorderThickness = new Thickness(3, 0, 0, 0);
        paragraph.Margin = new Thickness(0, 4, 0, 12);
        return paragraph;
    }

    private static List CreateList(ListBlock block, Action<string>? onTopicLink)
    {
        var list = new List
        {
            MarkerStyle = block.Ordered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
            Margin = new Thickness(0, 0, 0, 12)
        };

        foreach (var item in block.Items)
        {
            var listItem = new ListItem();
            var paragraph = new Paragraph { Margin = new Thickness(0, 0, 0, 4), LineHeight = 22 };
            AddInlines(paragraph.Inlines, item, onTopicLink);
            listItem.Blocks.Add(paragraph);
            list.ListItems.Add(listItem);
        }

        return list;
    }

    /// <summary>
    /// Scans left to right for the nearest '[' or "**". Text before the match becomes a plain Run.
    /// For example, "See [Maps](topic:maps) and **this**" yields the Run "See ", a link "Maps"
    /// calling onTopicLink("maps"), the Run " and ", and a semibold "this".
    /// </summary>
    private static void AddInlines(InlineCollection inlines, string text, Action<string>? onTopicLink)
    {
        var index = 0;
        while (index < text.Length)
        {
            var bracket = text.IndexOf('[', index);
            var bold = text.IndexOf("**", index, StringComparison.Ordinal);
            // The result is -1 only when neither marker remains, so the rest of the text is
            // emitted and the loop ends.
            var next = MinPositive(bracket, bold);
            if (next < 0)
            {
                inlines.Add(new Run(text[index..]));
                break;
            }

            if (next > index)
                inlines.Add(new Run(text[index..next]));

            if (next == bold)
            {
                // An opening "**" with no closing pair emits the remainder, asterisks included, as
                // plain text and stops scanning.
                var end = text.IndexOf("**", next + 2, StringComparison.Ordinal);
                if (end < 0)
                {
                    inlines.Add(new Run(text[next..]));
                    break;
                }

                inlines.Add(new Run(text[(next + 2)..end]) { FontWeight = FontWeights.SemiBold });
                index = end + 2;
                continue;
            }

            // The link form needs a ']', then '(' immediately after it, then a later ')'. Only the
            // first ']' after the '[' is considered.
            var closeBracket = text.IndexOf(']', next);
            var openParen = closeBracket >= 0 && closeBracket + 1 < text.Length && text[closeBracket + 1] == '('
                ? closeBracket + 1
                : -1;
            var closeParen = openParen >= 0 ? text.IndexOf(')', openParen + 1) : -1;
            // For a malformed link, only the '[' is emitted and scanning resumes one character
            // later, so any bold or link that follows is still found.
            if (closeBracket < 0 || openParen < 0 || closeParen < 0)
            {
                inlines.Add(new Run(text[next].ToString()));
                index = next + 1;
                continue;
            }

            var label = text[(next + 1)..closeBracket];
            var target = text[(openParen + 1)..closeParen];
            // A target with the "topic:" prefix, or any target without "://", is treated as a
            // topic id. URL targets keep only their label as plain text.
            if (onTopicLink is not null
                && (target.StartsWith("topic:", StringComparison.OrdinalIgnoreCase)
                    || !target.Contains("://", StringComparison.Ordinal)))
            {
                var topicId = target.StartsWith("topic:", StringComparison.OrdinalIgnoreCase)
                    ? target["topic:".Length..]
                    : target;
                var link = new Hyperlink(new Run(label));
                var captured = topicId;
                link.Click += (_, _) => onTopicLink(captured);
                inlines.Add(link);
            }
            else
            {
                inlines.Add(new Run(label));
            }

            index = closeParen + 1;
        }
    }

    /// <summary>
    /// Zero counts as a found position, because a marker at the very start of the text is a match.
    /// A negative argument means "not found" and gives way to the other.
    /// </summary>
    private static int MinPositive(int a, int b)
    {
        if (a < 0) return b;
        if (b < 0) return a;
        return Math.Min(a, b);
    }

    /// <summary>
    /// Blank lines separate blocks and are skipped. Heading and quote blocks cover exactly one
    /// line. Each "&gt; " line becomes its own quote rather than being merged with the next.
    /// </summary>
    private static IEnumerable<MdBlock> ParseBlocks(string markdown)
    {
        var lines = markdown.Replace("\r\n", "\n").Split('\n');
        var index = 0;

        while (index < lines.Length)
        {
            var line = lines[index];
            if (string.IsNullOrWhiteSpace(line))
            {
                index++;
                continue;
            }

            if (line.StartsWith("### ", StringComparison.Ordinal))
            {
                yield return new HeadingBlock(3, line[4..].Trim());
                index++;
                continue;
            }

            if (line.StartsWith("## ", StringComparison.Ordinal))
            {
                yield return new HeadingBlock(2, line[3..].Trim());
                index++;
                continue;
            }

            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                yield return new HeadingBlock(1, line[2..].Trim());
                index++;
                continue;
            }

            if (line.StartsWith("> ", StringComparison.Ordinal))
            {
                yield return new QuoteBlock(line[2..].Trim());
                index++;
                continue;
            }

            // The first line fixes the list kind. The list runs until a line of the other kind, a
            // blank line or any non-item line. Indented items are not recognised because the
            // prefixes are checked without trimming.
            if (IsUnordered(line) || IsOrdered(line))
            {
                var ordered = IsOrdered(line);
                var items = new List<string>();
                while (index < lines.Length
                       && (ordered ? IsOrdered(lines[index]) : IsUnordered(lines[index])))
                {
                    items.Add(StripListPrefix(lines[index]));
                    index++;
                }

                yield return new ListBlock(ordered, items);
                continue;
            }

            // Every earlier branch has already rejected the current line, so it passes all of the
            // loop's conditions except possibly the '#' check. Allowing '#' on the first line (for
            // example "#### Notes" or "#tag") guarantees at least one line is consumed, so index
            // always advances.
            var paragraphLines = new List<string>();
            while (index < lines.Length
                   && !string.IsNullOrWhiteSpace(lines[index])
                   && (paragraphLines.Count == 0 || lines[index] is not ['#', ..])
                   && !(lines[index].StartsWith("> ", StringComparison.Ordinal))
                   && !IsUnordered(lines[index])
                   && !IsOrdered(lines[index]))
            {
                paragraphLines.Add(lines[index].Trim());
                index++;
            }

            // Consecutive lines are trimmed and joined with single spaces, so line breaks inside a
            // paragraph are not preserved.
            yield return new ParagraphBlock(string.Join(' ', paragraphLines));
        }
    }

    private static bool IsUnordered(string line)
        => line.StartsWith("- ", StringComparison.Ordinal)
           || line.StartsWith("* ", StringComparison.Ordinal)
           || line.StartsWith("+ ", StringComparison.Ordinal);

    /// <summary>
    /// Uses the first ". " only. "12. Step" gives "12", which is all digits, so it is true. "Dr.
    /// Smith" and "1.5. x" give non-digit prefixes, so they are false. "1.5. x" therefore falls
    /// through to paragraph text.
    /// </summary>
    private static bool IsOrdered(string line)
    {
        var dot = line.IndexOf(". ", StringComparison.Ordinal);
        return dot > 0 && line[..dot].All(char.IsDigit);
    }

    private static string StripListPrefix(string line)
    {
        if (IsUnordered(line))
            return line[2..].Trim();
        var dot = line.IndexOf(". ", StringComparison.Ordinal);
        // "12. Step" becomes "Step". The dot > 0 guard keeps the whole trimmed line for input that
        // is not a list item.
        return dot > 0 ? line[(dot + 2)..].Trim() : line.Trim();
    }

    /// <summary>
    /// Intermediate block records produced by ParseBlocks and matched by type in Build.
    /// </summary>
    private abstract record MdBlock;

    private sealed record HeadingBlock(int Level, string Text) : MdBlock;

    private sealed record ParagraphBlock(string Text) : MdBlock;

    private sealed record QuoteBlock(string Text) : MdBlock;

    private sealed record ListBlock(bool Ordered, IReadOnlyList<string> Items) : MdBlock;
}
