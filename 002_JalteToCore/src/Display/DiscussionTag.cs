namespace JalteTo.Core.Display;

/// <summary>
/// One tag on the Discussion widget. <see cref="Key"/> is the stable token a saved preference
/// names; <see cref="Label"/> is what is drawn; <see cref="Hint"/> is the tooltip.
/// <b>Labels are wording and rename freely; a key never changes</b>, so a saved preference cannot be
/// broken by a copy edit.
/// </summary>
public sealed record DiscussionTag(string Key, string Label, string Hint);
