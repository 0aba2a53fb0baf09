/*
 * Builds one avatar's per-pack settings block: a name box with a Save button, an "Own voice"
 * toggle, and a host that shows a voice card only while that avatar's pack entry has its own voice
 * switched on. The entry in _s.PackVoices is created lazily by the local Pv() on the first change
 * that needs it, seeded from the main voice. All the closures share the captured pv, so once one
 * button creates the entry the others see it. Each change that writes the entry calls
 * SaveSettings.
 */
using System.Windows;
using System.Windows.Controls;
using JalteTo.Core.Commentary;

namespace JalteTo.App.Commentary
{
    public sealed partial class CommentaryWindow
    {
        /// <summary>Per-pack name and own-voice row for one avatar.</summary>
        private StackPanel AvatarRow(string key, string shown, CommentaryVoice? main, string pack)
        {
            // Any key other than "max" is labelled, voiced and sampled as RILEY.
            bool isMax = key == "max";
            string label = isMax ? "MAX" : "RILEY";
            AvatarPackVoice? pv = _s.PackVoices.GetValueOrDefault(key);
            TextBox name = Field(170, pv?.ShownName ?? "");
            name.ToolTip = "What " + label + " is called in " + pack + " and Both packs. A nickname, a tradition, anything. Blank keeps the pack's own name (" + shown + ").";
            // With no own voice yet, the first change seeds one from the main
            // voice, so naming an avatar keeps the voice it already had.
            var cardHost = new Border();
            AvatarPackVoice Pv()
            {
                if (pv == null)
                {
                    // The JSON round trip gives the pack entry its own copy, so later edits to it
                    // leave the main voice alone. A null main serializes to "null" and comes back
                    // null, which the fallback turns into a fresh voice.
                    CommentaryVoice seed = System.Text.Json.JsonSerializer.Deserialize<CommentaryVoice>(
                        System.Text.Json.JsonSerializer.Serialize(main)) ?? new CommentaryVoice();
                    // The copied voice's name is blanked because the per-pack name is kept on the
                    // entry's ShownName instead.
                    seed.ShownName = "";
                    pv = new AvatarPackVoice { Voice = seed };
                    _s.PackVoices[key] = pv;
                }
                return pv;
            }
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            row.Children.Add(Label(label + " is called:", 160));
            Button save = Btn("Save", () =>
            {
                string nn = name.Text.Trim();
                // A blank name with no entry would create an entry holding nothing, so it returns.
                // A blank name on an existing entry clears it, which falls back to the pack's own
                // name.
                if (nn.Length == 0 && pv == null) return;
                Pv().ShownName = nn;
                SaveSettings();
            });
            save.Margin = new Thickness(6, 0, 0, 0);
            save.ToolTip = "Names are saved with the pack, like the rest of this tab, so most people will never press it.";
            row.Children.Add(name);
            row.Children.Add(save);
            void PaintCard()
            {
                // With no entry, or with OwnVoice off, the child is set to null, which empties the
                // host and removes any earlier card.
                cardHost.Child = (pv != null && pv.OwnVoice)
                    ? VoiceCard(pv.Voice, (isMax ? "MAX" : "RILEY") + " · " + pack.ToUpperInvariant(), "This set's own voice", isMax
                        ? new[] { "Calm", "Lively", "Standby" }
                        : new[] { "Analyst", "Coach", "Dry wit" },
                        isMax ? "There it is, VWAP Push on NVDA at 182.40, 40 cents to target." : "And it's on 1.8 times normal volume, with the market green. Good company to fire in.",
                        isMax ? "am_michael" : "af_bella")
                    : null;
            }
            Button own = Btn(pv != null && pv.OwnVoice ? "Own voice  ✓" : "Own voice", () =>
            {
                // Turning the voice on always creates the entry. Turning it off only writes when
                // an entry exists, so switching off on a fresh avatar stores nothing.
                bool on = !(pv != null && pv.OwnVoice);
                if (on || pv != null) { Pv().OwnVoice = on; SaveSettings(); }
                PaintCard();
            });
            own.Margin = new Thickness(6, 0, 0, 0);
            own.ToolTip = "A second chair with its own voice, delivery and colours, for a rivalry or a two-host commentary. Off plays "
                          + (isMax ? "RILEY" : "MAX") + "'s note half the time instead.";
            row.Children.Add(own);
            var host = new StackPanel();
            host.Children.Add(row);
            // The card is painted before it is added, so the block opens in the saved state.
            PaintCard();
            host.Children.Add(cardHost);
            return host;
        }
    }
}
