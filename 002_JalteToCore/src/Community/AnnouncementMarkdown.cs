using System.Text;
using System.Text.RegularExpressions;

namespace JalteTo.Core.Community;

/// <summary>
/// Breaks a news post's **bold**, *italic*, `code`, [a link](https://...), # headings, &gt; callouts and bullet/number lists
/// into blocks and inline runs. A numbered item has to start its line with a number followed by `.` or `)` and a space,
/// so a version such as "1.3.2" inside a sentence stays text.
/// </summary>
public static class AnnouncementMarkdown
{
    // The `[text](url)` form, used to check every link a post offers.
    private static readonly Regex LinkRx = new(@"\[([^\]\n]{1,200})\]\(([^)\s]{1,500})\)", RegexOptions.Compiled);

    /// <summary>The `[text](url)` links in a body, for validation.</summary>
    public static IEnumerable<(string Text, string Url)> Links(string? body)
    {
        // A null body yields no links rather than throwing.
        foreach (System.Text.RegularExpressions.Match m in LinkRx.Matches(body ?? ""))
        {
            yield return (m.Groups[1].Value, m.Groups[2].Value);
        }
    }

    public static List<MdBlock> Parse(string? body)
    {
        var blocks = new List<MdBlock>();
        var para = new StringBuilder();
        List<List<MdInline>>? list = null;
        MdBlockKind listKind = MdBlockKind.Bullets;
        var callout = new StringBuilder();

        void FlushPara()
        {
            if (para.Length > 0)
            {
                blocks.Add(new MdBlock(MdBlockKind.Paragraph, Inlines(para.ToString()), new List<List<MdInline>>()));
                para.Clear();
            }
        }

        void FlushList()
        {
            if (list is { Count: > 0 })
            {
                blocks.Add(new MdBlock(listKind, new List<MdInline>(), list));
            }

            list = null;
        }

        void FlushCallout()
        {
            if (callout.Length > 0)
            {
                blocks.Add(new MdBlock(MdBlockKind.Callout, Inlines(callout.ToString()), new List<List<MdInline>>()));
                callout.Clear();
            }
        }

        // Normalizing CRLF first keeps a stray "\r" from being left at the end of a line.
        foreach (var raw in (body ?? "").Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd().TrimStart();
            if (line.Length == 0)
            {
                FlushPara();
                FlushList();
                FlushCallout();
                continue;
            }

            // Any leading '#' counts, with or without a following space, so "#1 priority" becomes
            // a heading with the text "1 priority".
            if (line.StartsWith('#'))
            {
                FlushPara();
                FlushList();
                FlushCallout();
                blocks.Add(new MdBlock(MdBlockKind.Heading, Inlines(line.TrimStart('#').Trim()), new List<List<MdInline>>()));
                continue;
            }

            if (line.StartsWith('>'))
            {
                FlushPara();
                FlushList();
                // Consecutive '>' lines join into one callout with a space between them; a
                // paragraph or list line ends it.
                callout.Append(callout.Length > 0 ? " " : "").Append(line[1..].Trim());
                continue;
            }

            var isBullet = line.StartsWith("- ") || line.StartsWith("* ") || line.StartsWith("• ");
            // Bullets are tested first, so a line such as "- 1. x" stays a bullet item.
            var isNumbered = !isBullet && NumberedRx.IsMatch(line);
            if (isBullet || isNumbered)
            {
                FlushPara();
                FlushCallout();
                var kind = isBullet ? MdBlockKind.Bullets : MdBlockKind.Numbered;
                // Switching between bullets and numbers starts a new list block, so each block
                // holds only one kind.
                if (list != null && kind != listKind)
                {
                    FlushList();
                }

                listKind = kind;
                list ??= new List<List<MdInline>>();
                // A bullet marker is always two characters, so [2..] drops it; a numbered marker
                // varies in width and is removed with the regex.
                var content = isBullet ? line[2..].Trim() : NumberedRx.Replace(line, "", 1).Trim();
                list.Add(Inlines(content));
                continue;
            }

            // A sub-line (indented with two spaces) stays part of the item above rather than starting a new one.
            if (list != null && raw.StartsWith("  ") && list.Count > 0)
            {
                list[^1].Add(new MdInline(MdInlineKind.Text, " "));
                list[^1].AddRange(Inlines(line));
                continue;
            }

            // A plain line ends any open list or callout but extends the current paragraph.
            FlushList();
            FlushCallout();
            para.Append(para.Length > 0 ? " " : "").Append(line);
        }

        // The last block is flushed here, since the text need not end with a blank line.
        FlushPara();
        FlushList();
        FlushCallout();
        return blocks;
    }

    /// <summary>`[text](url)`, `**bold**`, `_italic_`, `` `code` `` and a bare `*italic*`. Anything unmatched stays text.</summary>
    private static readonly Regex InlineRx = new(
        @"\[(?<lt>[^\]\n]{1,200})\]\((?<lu>[^)\s]{1,500})\)|\*\*(?<b>[^*\n]+?)\*\*|`(?<c>[^`\n]+)`|(?<![*\w])\*(?<i>[^*\n]+?)\*(?![*\w])|(?<![_\w])_(?<i2>[^_\n]+?)_(?![_\w])",
        RegexOptions.Compiled);

    /// <summary>A numbered item's marker at the start of a line: up to three digits, `.` or `)`, then whitespace.</summary>
    private static readonly Regex NumberedRx = new(@"^\d{1,3}[.)]\s+", RegexOptions.Compiled);

    public static List<MdInline> Inlines(string text)
    {
        var list = new List<MdInline>();
        var pos = 0;
        foreach (System.Text.RegularExpressions.Match m in InlineRx.Matches(text))
        {
            // Text between two matches, or before the first one, is kept as a plain run, so no
            // characters are lost.
            if (m.Index > pos)
            {
                list.Add(new MdInline(MdInlineKind.Text, text[pos..m.Index]));
            }

            if (m.Groups["lt"].Success)
            {
                // Only a URL the app is willing to open is a link - anything else (a `javascript:` one, or a file:// one)
                // shows as the text it is rather than as a live blue link that doesn't do anything.
                var url = m.Groups["lu"].Value;
                // The link URL is trimmed, but the text between the brackets is kept as written.
                list.Add(AnnouncementRules.IsAllowedLink(url)
                    ? new MdInline(MdInlineKind.Link, m.Groups["lt"].Value, url.Trim())
                    : new MdInline(MdInlineKind.Text, m.Groups["lt"].Value));
            }
            else if (m.Groups["b"].Success)
            {
                list.Add(new MdInline(MdInlineKind.Bold, m.Groups["b"].Value));
            }
            else if (m.Groups["c"].Success)
            {
                list.Add(new MdInline(MdInlineKind.Code, m.Groups["c"].Value));
            }
            else
            {
                // Only the i and i2 groups are left at this point, so exactly one of the two has
                // matched.
                list.Add(new MdInline(MdInlineKind.Italic, m.Groups["i"].Success ? m.Groups["i"].Value : m.Groups["i2"].Value));
            }

            pos = m.Index + m.Length;
        }

        if (pos < text.Length)
        {
            list.Add(new MdInline(MdInlineKind.Text, text[pos..]));
        }

        return list;
    }

    /// <summary>The first words of a post's body, plainly - what shows underneath the title in place of opening the post:
    /// markdown markup (heading hashes, **bold** markers, link brackets) is folded into plain words rather than leaking through as punctuation.</summary>
    public static string Excerpt(string? body, int max = 120)
    {
        var sb = new StringBuilder();
        foreach (var b in Parse(body))
        {
            // List blocks keep their text in Items, not Inlines, so they must be flattened here or
            // lists would add nothing to the excerpt; each item ends with a space so items stay apart.
            var items = b.Kind is MdBlockKind.Bullets or MdBlockKind.Numbered ? b.Items.SelectMany(i => i.Append(new MdInline(MdInlineKind.Text, " "))) : b.Inlines;
            foreach (var inline in items)
            {
                sb.Append(inline.Text);
            }

            sb.Append(' ');
            // The excerpt stops after the block that crosses max, so a long body is not parsed in
            // full for nothing.
            if (sb.Length > max)
            {
                break;
            }
        }

        var text = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        // With max 120, a 150-character text becomes its first 119 characters, trimmed, plus "…",
        // so the result is at most 120 characters.
        return text.Length <= max ? text : text[..(max - 1)].TrimEnd() + "…";
    }
}
