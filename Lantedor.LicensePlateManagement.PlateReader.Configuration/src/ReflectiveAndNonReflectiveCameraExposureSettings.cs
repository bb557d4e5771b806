/*
 * Holds four exposure intensities, for reflective and non-reflective plates under sunlight and in
 * darkness, each starting at 50, and gives them value equality. The copy constructor, both Equals
 * overloads and GetHashCode all cover the same four properties, so instances that compare equal
 * also hash equal.
 */
using System;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRoot]
    public class ReflectiveAndNonReflectiveCameraExposureSettings : IEquatable<ReflectiveAndNonReflectiveCameraExposureSettings>
    {
        public double NonReflectivePlatesIntensityInDarkness { get; set; } = 50;
        
        public double NonReflectivePlatesIntensityUnderSunlight { get; set; } = 50;

        public double ReflectivePlatesIntensityUnderSunlight { get; set; } = 50;

        public double ReflectivePlatesIntensityInDarkness { get; set; } = 50;

        public ReflectiveAndNonReflectiveCameraExposureSettings()
        {

        }

        /// <summary>
        /// Copies all four intensities; a null argument throws NullReferenceException on the first
        /// read.
        /// </summary>
        public ReflectiveAndNonReflectiveCameraExposureSettings(ReflectiveAndNonReflectiveCameraExposureSettings settings)
        {
            NonReflectivePlatesIntensityUnderSunlight = settings.NonReflectivePlatesIntensityUnderSunlight;
            ReflectivePlatesIntensityUnderSunlight = settings.ReflectivePlatesIntensityUnderSunlight;

            NonReflectivePlatesIntensityInDarkness = settings.NonReflectivePlatesIntensityInDarkness;
            ReflectivePlatesIntensityInDarkness = settings.ReflectivePlatesIntensityInDarkness;
        }

        public override bool Equals(object obj)
        {
            var other = obj as ReflectiveAndNonReflectiveCameraExposureSettings;

            if (other == null)
            {
                return false;
            }
            else
            {
                // Calls the typed overload, because other has this class as its static type.
                return Equals(other);
            }
        }

        public bool Equals(ReflectiveAndNonReflectiveCameraExposureSettings other)
        {
            // Doubles are compared with ==, so values must match exactly; NaN never equals itself,
            // so an instance holding NaN is unequal even to its own copy.
            return 
                other != null &&
                NonReflectivePlatesIntensityInDarkness == other.NonReflectivePlatesIntensityInDarkness &&
                NonReflectivePlatesIntensityUnderSunlight == other.NonReflectivePlatesIntensityUnderSunlight &&
                ReflectivePlatesIntensityUnderSunlight == other.ReflectivePlatesIntensityUnderSunlight &&
                ReflectivePlatesIntensityInDarkness == other.ReflectivePlatesIntensityInDarkness;
        }

        public override int GetHashCode()
        {
            // Folds each property's hash into the running value, in the order Equals compares
            // them.
            int hashCode = -598081844;
            hashCode = hashCode * -1521134295 + NonReflectivePlatesIntensityInDarkness.GetHashCode();
            hashCode = hashCode * -1521134295 + NonReflectivePlatesIntensityUnderSunlight.GetHashCode();
            hashCode = hashCode * -1521134295 + ReflectivePlatesIntensityUnderSunlight.GetHashCode();
            hashCode = hashCode * -1521134295 + ReflectivePlatesIntensityInDarkness.GetHashCode();
            return hashCode;
        }
    }
}
