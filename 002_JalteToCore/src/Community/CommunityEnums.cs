/*
 * Value sets for the community code, with no behaviour; FeedKinds keeps its kinds as lowercase
 * string constants, so they compare as plain text.
 */
namespace JalteTo.Core.Community;

public enum ActiveFreshness
{
    Fresh,
    Late,
}

public static class FeedKinds
{
    public const string Ticker = "ticker";
    public const string Room = "room";
    public const string Notice = "notice";
}

public enum MdBlockKind
{
    Paragraph,
    Heading,
    Bullets,
    Numbered,
    Callout,
}

public enum MdInlineKind
{
    Text,
    Bold,
    Italic,
    Code,
    Link,
}

public enum ShareShow
{
    All,
    Popular,
    MyUpvotes,
    Mine,
    Others,
}
