/*
 * Converts between decibels and amplitude scale factor using 20·log10, so 20 dB equals a factor of
 * 10. Also picks the larger or smaller of two gains by decibels.
 */
using System;

namespace EvoInterfaceControl.Utilities
{
    public static class GainUtilities
    {
        public static double DecibelsToScaleFactor(double gainDecibels)
        {
            return Math.Pow(10, gainDecibels / 20.0);
        }

        public static double ScaleFactorToDecibels(double scaleFactor)
        {
            return 20.0 * Math.Log10(scaleFactor);
        }

        public static Gain Max(Gain gain1, Gain gain2)
        {
            // On equal decibels, or when either gain is Unknown, gain2 is returned.
            return gain1 > gain2 ? gain1 : gain2;
        }

        public static Gain Min(Gain gain1, Gain gain2)
        {
            return gain1 < gain2 ? gain1 : gain2;
        }
    }
}
