/*
 * Defines value types for camera settings: an exposure time paired with a gain, a variant that
 * adds a flash fraction and an integer tag, and a Gain holding both its decibel and linear forms.
 * Outside code can obtain a Gain only from FromFactor, FromDecibels, its operators or the two
 * static values, which set both forms together. FromFactor and FromDecibels use the 20·log10
 * amplitude conversion in GainUtilities.
 */
using System;

namespace Lantedor.CameraExposureUtilities
{
    public struct ExposureAndGain
    {
        public readonly TimeSpan ExposureTime;
        public readonly Gain Gain;

        public ExposureAndGain(TimeSpan exposureTime, Gain gain)
        {
            ExposureTime = exposureTime;
            Gain = gain;
        }

        public ExposureAndGain(ExposureAndGain exposureAndGain)
        {
            ExposureTime = exposureAndGain.ExposureTime;
            Gain = exposureAndGain.Gain;
        }

        public override string ToString()
        {
            return $"{ExposureTime.TotalMilliseconds}ms, [{Gain}]";
        }
    }

    public struct ExposureTimeGainFlashTag
    {
        public readonly TimeSpan ExposureTime;
        public readonly Gain Gain;
        public readonly double FlashFraction;
        public readonly int Tag;

        public ExposureTimeGainFlashTag(TimeSpan exposureTime, Gain gain, double flashFraction, int tag)
        {
            ExposureTime = exposureTime;
            Gain = gain;
            FlashFraction = flashFraction;
            Tag = tag;
        }

        public override string ToString()
        {
            // The flash fraction prints as a whole percentage and the tag in hexadecimal, so 0.25
            // and 255 give "flash=25%, tag=FF".
            return $"{ExposureTime.TotalMilliseconds:F3}ms, [{Gain}], flash={FlashFraction * 100.0:F0}%, tag={Tag:X}";
        }
    }

    public struct Gain
    {
        public double Decibels { get; }

        public double ScaleFactor { get; }

        private Gain(double scaleFactor, double decibels)
        {
            ScaleFactor = scaleFactor;
            Decibels = decibels;
        }

        /// <summary>
        /// A factor of 1 is exactly 0 dB, the neutral gain.
        /// </summary>
        public static Gain UnitGain = new Gain(1.0, 0.0);

        /// <summary>
        /// Its NaN decibels make every comparison operator return false for this value.
        /// </summary>
        public static Gain Unknown = new Gain(-1.0, double.NaN);

        public static Gain FromFactor(double scaleFactor) => new Gain(scaleFactor, GainUtilities.ScaleFactorToDecibels(scaleFactor));

        public static Gain FromDecibels(double decibels) => new Gain(GainUtilities.DecibelsToScaleFactor(decibels), decibels);

        /// <summary>
        /// Ordering uses decibels only; this matches ordering by scale factor because the
        /// conversion is monotonic.
        /// </summary>
        public static bool operator >(Gain gain1, Gain gain2) => gain1.Decibels > gain2.Decibels;
        public static bool operator >=(Gain gain1, Gain gain2) => gain1.Decibels >= gain2.Decibels;
        public static bool operator <(Gain gain1, Gain gain2) => gain1.Decibels < gain2.Decibels;
        public static bool operator <=(Gain gain1, Gain gain2) => gain1.Decibels <= gain2.Decibels;
        /// <summary>
        /// For gains in series, the linear factors multiply while the decibels add, so 6 dB + 6 dB
        /// gives 12 dB, a factor near 4.
        /// </summary>
        public static Gain operator +(Gain gain1, Gain gain2) => new Gain(gain1.ScaleFactor * gain2.ScaleFactor, gain1.Decibels + gain2.Decibels);
        public static Gain operator -(Gain gain1, Gain gain2) => new Gain(gain1.ScaleFactor / gain2.ScaleFactor, gain1.Decibels - gain2.Decibels);

        public override string ToString()
        {
            return $"{Decibels}dB, scale:{ScaleFactor}";
        }
    }

    public static class GainUtilities
    {
        /// <summary>
        /// 20 dB is a factor of 10, and 6 dB is close to a factor of 2.
        /// </summary>
        public static double DecibelsToScaleFactor(double gainDecibels) => Math.Pow(10.0, gainDecibels / 20.0);
        /// <summary>
        /// A factor of 0 gives negative infinity, and a negative factor gives NaN.
        /// </summary>
        public static double ScaleFactorToDecibels(double scaleFactor) => 20.0 * Math.Log10(scaleFactor);
        /// <summary>
        /// With Unknown as one argument the result depends on order, because NaN comparisons are
        /// false: Max(Unknown, g) returns g, while Max(g, Unknown) returns Unknown.
        /// </summary>
        public static Gain Max(Gain gain1, Gain gain2) => gain1 > gain2 ? gain1 : gain2;
        public static Gain Min(Gain gain1, Gain gain2) => gain1 < gain2 ? gain1 : gain2;
    }
}
