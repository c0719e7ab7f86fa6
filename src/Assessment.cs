/*
 * Holds what the analysis concluded about one scan: a verdict and a confidence, counts and points
 * over the starts, an age estimate and a timeline of evidence entries. Strength's declaration
 * order carries meaning, because its integer value serves as a weight and decrementing it lowers a
 * sign by one level. Each Evidence works out whether it is a sign, and which display tone it gets,
 * from its Strength and its Good flag.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LanmeLio.Kit;

namespace LanmeLio.Cmos
{
    internal enum Verdict { NoSigns, Watch, LikelyDead }

    internal enum Confidence { Low, Medium, High }

    /// <summary>The order counts: (int) is the points weight in Decide, and Strength-- steps one down.</summary>
    internal enum Strength { Context, Weak, Medium, Strong }

    internal enum SignKind
    {
        ClockReset, ClockBackwards, ClockStopped, ClockBehind, Refused, SessionCorrection,
        TimeZone, Ahead, Passed, Unexpected, LiveClock, Sync, Sensor
    }

    /// <summary>What Analysis.Assess made of one ScanResult.</summary>
    internal sealed class Assessment
    {
        public AgeEstimate Age { get; set; }
        public double CoveredDays { get; set; }
        public int Tests { get; set; }
        public int TestsPassed { get; set; }
        public int LongestOffHours { get; set; }
        public int Signs { get; set; }
        public int Strong { get; set; }
        public int Signs30 { get; set; }
        public int Signs90 { get; set; }
        public int Resets { get; set; }
        public double Points { get; set; }
        public DateTime? LastSign { get; set; }
        public List<Evidence> Timeline { get; } = new List<Evidence>();
        public Verdict Verdict { get; set; }
        public Confidence Confidence { get; set; }
        public string Headline { get; set; }
        public string Summary { get; set; }
        public string ConfidenceWhy { get; set; }
    }

    internal sealed class AgeEstimate
    {
        public bool Known { get; set; }
        /// <summary>Years.</summary>
        public double Low { get; set; }
        public double High { get; set; }
        public DateTime? Anchor { get; set; }
        public string Basis { get; set; }
        /// <summary>
        /// A plain average, so an estimate of 6 to 7 years gives 6.5.
        /// </summary>
        public double Mid { get { return (Low + High) / 2; } }

        /// <summary>The years as text, e.g. "6–7".</summary>
        public string Range
        {
            get
            {
                // Math.Round rounds halves to even here, so 6.5 shows as 6 and 7.5 as 8, and the
                // invariant culture keeps the digits the same on every locale. Low 6.4 and High
                // 7.2 give "6–7", while Low 5.6 and High 6.4 both round to 6 and give just "6".
                string low = Math.Round(Low).ToString("0", CultureInfo.InvariantCulture), high = Math.Round(High).ToString("0", CultureInfo.InvariantCulture);
                return low == high ? low : low + "–" + high;
            }
        }
    }

    /// <summary>One entry of the evidence timeline. Time is local.</summary>
    internal sealed class Evidence
    {
        public DateTime Time { get; set; }
        public SignKind Kind { get; set; }
        public Strength Strength { get; set; }
        public bool Good { get; set; }
        public string Title { get; set; }
        public string What { get; set; }
        public string Why { get; set; }
        public string Value { get; set; }
        public List<string> Sources { get; } = new List<string>();
        /// <summary>
        /// Context has the value 0 and Weak, Medium and Strong have 1 to 3, so every level above
        /// Context counts as a sign.
        /// </summary>
        public bool IsSign { get { return Strength > Strength.Context; } }

        public Tone Tone
        {
            get
            {
                // A sign takes its tone from Strength alone: Strong is Bad, and Weak and Medium
                // are Warn. Good only matters for Context entries.
                if (IsSign) return Strength == Strength.Strong ? Tone.Bad : Tone.Warn;
                return Good ? Tone.Good : Tone.Neutral;
            }
        }
    }
}
