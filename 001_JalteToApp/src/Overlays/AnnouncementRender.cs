/*
 * Builds WPF visuals for a community announcement: a FlowDocument with a chip header, a title, a
 * byline and a body parsed by AnnouncementMarkdown, plus coloured category chips that callers can
 * also use alone. Document walks the parsed blocks and passes each block's inline runs to Para,
 * which turns them into Bold, Italic, code-styled Runs or Hyperlinks made by Link. Every link
 * click goes to the caller's onLink callback. Chips come from Tag and TagBorder, coloured by
 * TagColors, and all palette brushes are frozen so one instance can be shared.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using JalteTo.Core.Community;

namespace JalteTo.App.Overlays;

// Styled rendering of the announcement subset (AnnouncementMarkdown) and the
// category tag chips.
public static class AnnouncementRender
{
    /// <summary>
    /// Freezing makes the brush read-only, so the static palette below can be shared by every
    /// document and used from any thread without change tracking.
    /// </summary>
    private static Brush Frozen(byte r, byte g, byte b)
    {
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Palette created once, when the type initialises, and reused by every document this class
    /// builds.
    /// </summary>
    private static readonly Brush Ink = Frozen(201, 214, 226);
    private static readonly Brush Bright = Frozen(232, 238, 245);
    private static readonly Brush Muted = Frozen(139, 155, 176);
    private static readonly Brush Teal = Frozen(46, 230, 197);
    private static readonly Brush Line = Frozen(34, 51, 58);
    private static readonly Brush CodeBack = Frozen(22, 33, 42);
    private static readonly Brush CalloutBack = Frozen(29, 26, 16);
    private static readonly Brush CalloutLine = Frozen(242, 201, 76);
    private static readonly Brush CalloutInk = Frozen(231, 217, 168);

    // Chip colours per category.
    public static (Brush Back, Brush Ink) TagColors(string? category, bool important = false)
    {
        // The important flag wins over the category, so an important "tip" still gets the red
        // chip; these brushes are made fresh on each call rather than cached.
        if (important) return (Frozen(58, 26, 28), Frozen(255, 138, 138));
        // The category is normalised by AnnouncementRules before matching, and any result not
        // listed here falls through to the blue default.
        return AnnouncementRules.Normalize(category) switch
        {
            "update" => (Frozen(58, 47, 18), Frozen(242, 201, 76)),
            "maintenance" => (Frozen(58, 26, 28), Frozen(255, 138, 138)),
            "tip" => (Frozen(15, 58, 53), Frozen(46, 230, 197)),
            _ => (Frozen(22, 48, 74), Frozen(111, 176, 255)),
        };
    }

    // Header + Markdown body as a FlowDocument.
    // preview=true shows "Now" instead of the date and no edited suffix.
    public static FlowDocument Document(Announcement a, System.Action<string> onLink,
        bool preview = false)
    {
        // An infinite ColumnWidth keeps the document in a single column in wide viewers, and zero
        // PagePadding removes the default page inset.
        var doc = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13.5,
            LineHeight = 22,
            Foreground = Ink,
            Background = Brushes.Transparent,
            TextAlignment = TextAlignment.Left,
            ColumnWidth = double.PositiveInfinity,
        };

        var head = new Paragraph { Margin = new Thickness(0, 0, 0, 4), FontSize = 12, Foreground = Muted };
        // The header reads in a fixed order: category chip, then the optional IMPORTANT and PINNED
        // chips, then the date text; single-space Runs keep the chips apart.
        head.Inlines.Add(Tag(AnnouncementRules.Label(a.Category), a.Category));
        if (a.Important)
        {
            head.Inlines.Add(new Run(" "));
            // Passing important=true makes the IMPORTANT chip red whatever the category is.
            head.Inlines.Add(Tag("IMPORTANT", a.Category, true));
        }
        if (a.Pinned)
        {
            head.Inlines.Add(new Run(" "));
            head.Inlines.Add(new InlineUIContainer(TagBorder("PINNED", Frozen(28, 37, 45), Ink))
            { BaselineAlignment = BaselineAlignment.Center });
        }
        // The UTC creation time is converted to local time and uses the current culture's day and
        // month names; preview mode skips this and shows "Now".
        var when = preview ? "Now" : a.CreatedUtc.ToLocalTime().ToString("ddd MMM d, yyyy · h:mm tt",
            System.Globalization.CultureInfo.CurrentCulture);
        // Three spaces set the date apart from the chips, and the edited suffix appears only when
        // EditedUtc has a value outside preview mode.
        head.Inlines.Add(new Run("   " + when + (a.EditedUtc.HasValue && !preview ? " · edited" : "")));
        doc.Blocks.Add(head);

        doc.Blocks.Add(new Paragraph(new Run(a.Title))
        {
            FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI"),
            FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Bright,
            Margin = new Thickness(0, 0, 0, 2), LineHeight = 28,
        });
        doc.Blocks.Add(new Paragraph(new Run("From the JalteTo team"))
        {
            FontSize = 12, Foreground = Muted,
            Margin = new Thickness(0, 0, 0, 14), Padding = new Thickness(0, 0, 0, 12),
            BorderBrush = Line, BorderThickness = new Thickness(0, 0, 0, 1),
        });

        // Each parsed block becomes exactly one top-level Block: a heading paragraph, a List, a
        // callout Section or a plain paragraph.
        foreach (var block in AnnouncementMarkdown.Parse(a.Body))
        {
            switch (block.Kind)
            {
                case MdBlockKind.Heading:
                    doc.Blocks.Add(Para(block.Inlines, onLink, new Paragraph
                    {
                        FontSize = 15, FontWeight = FontWeights.SemiBold, Foreground = Bright,
                        Margin = new Thickness(0, 10, 0, 4),
                    }));
                    break;

                case MdBlockKind.Bullets:
                case MdBlockKind.Numbered:
                    var list = new List
                    {
                        MarkerStyle = block.Kind == MdBlockKind.Bullets
                            ? TextMarkerStyle.Disc : TextMarkerStyle.Decimal,
                        Margin = new Thickness(0, 2, 0, 10),
                        Padding = new Thickness(22, 0, 0, 0),
                    };
                    // Items is asserted non-null for list blocks, and each item gets its own
                    // paragraph inside its own ListItem; numbering comes from the Decimal marker,
                    // not from the source text.
                    foreach (var item in block.Items!)
                        list.ListItems.Add(new ListItem(Para(item, onLink, new Paragraph
                        {
                            Margin = new Thickness(0, 1, 0, 1),
                        })));
                    doc.Blocks.Add(list);
                    break;

                case MdBlockKind.Callout:
                    // The callout paragraph sits inside a Section so the background, the 3-unit
                    // yellow left bar and the padding cover it as one box.
                    doc.Blocks.Add(new Section(Para(block.Inlines, onLink, new Paragraph
                    {
                        Margin = new Thickness(0), Foreground = CalloutInk,
                    }))
                    {
                        Background = CalloutBack,
                        BorderBrush = CalloutLine,
                        BorderThickness = new Thickness(3, 0, 0, 0),
                        Padding = new Thickness(12, 8, 12, 8),
                        Margin = new Thickness(0, 4, 0, 12),
                    });
                    break;

                // Every other block kind is rendered as a plain paragraph with a 10-unit bottom
                // gap.
                default:
                    doc.Blocks.Add(Para(block.Inlines, onLink, new Paragraph
                    {
                        Margin = new Thickness(0, 0, 0, 10),
                    }));
                    break;
            }
        }
        return doc;
    }

    private static Paragraph Para(IEnumerable<MdInline> inlines, System.Action<string> onLink, Paragraph p)
    {
        foreach (var run in inlines)
        {
            switch (run.Kind)
            {
                case MdInlineKind.Bold:
                    p.Inlines.Add(new Bold(new Run(run.Text)) { Foreground = Bright });
                    break;
                case MdInlineKind.Italic:
                    p.Inlines.Add(new Italic(new Run(run.Text)));
                    break;
                case MdInlineKind.Code:
                    // The spaces on both sides let the dark code background reach slightly past
                    // the glyphs.
                    p.Inlines.Add(new Run(" " + run.Text + " ")
                    {
                        FontFamily = new FontFamily("Consolas"), FontSize = 12,
                        Background = CodeBack, Foreground = Bright,
                    });
                    break;
                // A link with a null Url fails this guard and falls through to the default case,
                // so it shows as plain text.
                case MdInlineKind.Link when run.Url != null:
                    p.Inlines.Add(Link(run.Text, run.Url, onLink));
                    // When LinkHost returns a host, a small muted host label with an arrow follows
                    // the link text.
                    var host = AnnouncementRules.LinkHost(run.Url);
                    if (host != null)
                        p.Inlines.Add(new Run("  " + host + " ↗") { FontSize = 11, Foreground = Muted });
                    break;
                default:
                    p.Inlines.Add(new Run(run.Text));
                    break;
            }
        }
        return p;
    }

    private static Hyperlink Link(string text, string url, System.Action<string> onLink)
    {
        var link = new Hyperlink(new Run(text))
        {
            Foreground = Teal,
            TextDecorations = null,
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = url.StartsWith("app://", System.StringComparison.OrdinalIgnoreCase)
                ? "Opens in JalteTo" : url,
        };
        // The default underline is removed above, so the underline appears only while the pointer
        // is over the link.
        link.MouseEnter += (_, _) => link.TextDecorations = TextDecorations.Underline;
        link.MouseLeave += (_, _) => link.TextDecorations = null;
        // The hyperlink has no NavigateUri, so onLink is the only way a link does anything;
        // Handled stops the click from bubbling further.
        link.Click += (_, e) => { e.Handled = true; onLink(url); };
        return link;
    }

    // A chip as an inline UI container so it sits in the middle of text.
    private static Inline Tag(string text, string? category, bool important = false)
    {
        var (back, ink) = TagColors(category, important);
        // Center baseline alignment centres the chip vertically on the surrounding text line
        // instead of resting it on the baseline.
        return new InlineUIContainer(TagBorder(text, back, ink)) { BaselineAlignment = BaselineAlignment.Center };
    }

    // The chip as a standalone element.
    public static Border TagBorder(string text, Brush back, Brush ink) => new()
    {
        Background = back,
        CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 0, 6, 1),
        Child = new TextBlock { Text = text, FontSize = 9.5, FontWeight = FontWeights.Bold, Foreground = ink },
    };
}
