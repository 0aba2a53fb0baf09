using System;
using JalteTo.Core.Market;

namespace JalteTo.Core.Simulation
{
    /// <summary>When it is safe to run the research Setup Lab, so building replay tapes and scoring
    /// terms and weights cannot fight the live board for the same PC for minutes at a time.</summary>
    public static class SetupLabTiming
    {
        /// <summary>Regular US session, in US Eastern time, matching the app's own clock.</summary>
        public static readonly TimeSpan Open = new TimeSpan(9, 30, 0);
        public static readonly TimeSpan Close = new TimeSpan(16, 0, 0);

        /// <summary>True during a regular US trading session (trading day, 09:30-16:00 ET). Extended
        /// hours deliberately do not count: the board still trades, just thinner.</summary>
        public static bool MarketOpen(DateTimeOffset easternNow)
        {
            // Holidays and weekends count as closed whatever the hour.
            if (!MarketCalendar.IsTradingDay(easternNow)) return false;
            TimeSpan t = easternNow.TimeOfDay;
            // Half-open range: 09:30 counts as open and 16:00 as closed.
            return t >= Open && t < Close;
        }

        /// <summary>The advice shown in front of a warning the user may still choose to go through
        /// (a setup on the Proposals tab, or Run all setups); a closed market needs no warning.</summary>
        public static string Notice(int tapesToBuild, int tickers, bool batch)
        {
            // A count of zero or below is treated as every tape already saved.
            string tapes = tapesToBuild > 0
                ? tapesToBuild + " replay tape" + (tapesToBuild == 1 ? "" : "s")
                  + " still need building (the slow part: the board pauses while each one is recorded)."
                : "Every replay tape is already saved, so this run is mostly scoring.";

            return
                "The market is open. A Setup Lab run shares your PC with the live board: building " +
                "tapes uses the same thread that draws the board, and scoring uses every CPU core. " +
                "Prices, chips and setups can lag until it finishes"
                + (batch ? ", and Run all setups repeats this for every setup" : "") + ".\n\n" +
                tapes + "\n\n" +
                "It's best to run it before 9:30 AM or after 4:00 PM ET. " +
                tickers + " ticker" + (tickers == 1 ? "" : "s") + " selected.";
        }
    }
}
