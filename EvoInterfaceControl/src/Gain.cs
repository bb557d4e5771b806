/*
 * Immutable gain value that stores both decibels and the linear scale factor. The two factory
 * methods keep these consistent, since the constructor is private. Ordering compares decibels.
 * Addition and subtraction chain gains by adding or subtracting decibels and multiplying or
 * dividing scale factors.
 */
using System;
using EvoInterfaceControl.Utilities;

namespace EvoInterfaceControl
{
    public struct Gain
    {
        public static Gain UnitGain = new Gain(1.0, 0.0);
        /// <summary>
        /// Because its decibel value is NaN, every ordering comparison involving Unknown returns
        /// false.
        /// </summary>
        public static Gain Unknown = new Gain(-1.0, Double.NaN);

        public double Decibels { get; }
        public double ScaleFactor { get; }

        private Gain(double scaleFactor, double decibels)
        {
            ScaleFactor = scaleFactor;
            Decibels = decibels;
        }

        public static Gain FromFactor(double scaleFactor)
        {
            return new Gain(scaleFactor, GainUtilities.ScaleFactorToDecibels(scaleFactor));
        }

        public static Gain FromDecibels(double decibels)
        {
            return new Gain(GainUtilities.DecibelsToScaleFactor(decibels), decibels);
        }

        public static bool operator >(Gain gain1, Gain gain2)
        {
            return gain1.Decibels > gain2.Decibels;
        }

        public static bool operator >=(Gain gain1, Gain gain2)
        {
            return gain1.Decibels >= gain2.Decibels;
        }

        public static bool operator <(Gain gain1, Gain gain2)
        {
            return gain1.Decibels < gain2.Decibels;
        }

        public static bool operator <=(Gain gain1, Gain gain2)
        {
            return gain1.Decibels <= gain2.Decibels;
        }

        public static Gain operator +(Gain gain1, Gain gain2)
        {
            // Example: 6 dB plus 6 dB gives 12 dB, with a scale factor of about 2 × 2 = 4.
            return new Gain(gain1.ScaleFactor * gain2.ScaleFactor, gain1.Decibels + gain2.Decibels);
        }

        public static Gain operator -(Gain gain1, Gain gain2)
        {
            // Subtracting a gain from itself gives 0 dB and scale 1, the same values as UnitGain.
            return new Gain(gain1.ScaleFactor / gain2.ScaleFactor, gain1.Decibels - gain2.Decibels);
        }

        public override string ToString()
        {
            return $"{Decibels}dB, scale:{ScaleFactor}";
        }
    }
}
