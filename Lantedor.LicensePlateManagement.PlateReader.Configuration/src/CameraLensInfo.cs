/*
 * Describes a camera lens for iris control. The constructor uses the CameraLens value to pick a
 * display name and a table that maps each iris control step (the array index) to a relative
 * aperture between 0 and 1. Lenses with measured tables get them written out. The other known
 * lenses, and any unlisted value, get an evenly spaced table from DefaultRelativeApertureTable,
 * and every lens gets the same minimum iris fraction.
 */
using System;
using System.Linq;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    /// <summary>
    /// Information about a camera lens.
    /// </summary>
    public class CameraLensInfo
    {
        /// <summary>
        /// Display text for the focal range; it is "-" for any lens not listed in the switch.
        /// </summary>
        public string FriendlyName { get; }

        /// <summary>
        /// The constructor sets this to 0.01 for every lens.
        /// </summary>
        public float IrisMinFraction { get; }

        /// <summary>
        /// Table of iris relative aperture values.
        /// </summary>
        /// <remarks>
        /// The index of the array is the iris control value.  The iris control value is mapped to its relative
        /// aperture value it points to.
        /// E.g. An array of 4 values { 0.1, 0.3, 0.6, 1.0 } means that:
        /// 1. The iris has 4 control steps ranging from 0 (iris has 0 aperture) to 3 (iris is 100% opened);
        /// 2. Iris control value of 0 means the relative aperture is 0.1 (the iris is 10% opened);
        /// 3. Iris control value of 1 means the relative aperture is 0.3 (the iris is 30% opened);
        /// 4. Relative aperture reduction values must be monotonically increasing.
        /// </remarks>
        public float[] RelativeApertureTable { get; }

        public CameraLensInfo(CameraLens cameraLens)
        {
            // Getter-only properties can be set only in the constructor, so every path through the
            // switch must assign both FriendlyName and RelativeApertureTable.
            switch (cameraLens)
            {
                case CameraLens.ComputarAG4Z1214KCSMPIR:
                    FriendlyName = "12.5-50 mm";
                    // Measured table: the first entries are 0 and the last entries are 1, so the
                    // control steps at both ends leave the aperture unchanged, and the values in
                    // between rise step by step as the remarks above require.
                    RelativeApertureTable = new[] { 0, 0, 0.000454805f, 0.001542871f, 0.002947791f, 0.00492389f, 0.007458984f, 0.010373271f,
                                                    0.013907104f, 0.017256752f, 0.021413192f, 0.026570749f, 0.031913865f, 0.038331427f, 0.0460395f, 0.055297587f,
                                                    0.0620386f, 0.069601364f, 0.07808607f, 0.0876051f, 0.09828453f, 0.11026583f, 0.1237077f, 0.1387882f,
                                                    0.15570706f, 0.17468841f, 0.19598368f, 0.21987492f, 0.23707737f, 0.2556257f, 0.2756252f, 0.2971894f,
                                                    0.32044074f, 0.34551123f, 0.36402327f, 0.38352716f, 0.40407607f, 0.42572594f, 0.44853577f, 0.47256777f,
                                                    0.49788734f, 0.5245635f, 0.5526689f, 0.5822802f, 0.61347806f, 0.6337906f, 0.65477574f, 0.6764557f,
                                                    0.69885343f, 0.72199285f, 0.74589837f, 0.77059543f, 0.7961102f, 0.82246983f, 0.84970224f, 0.8778363f,
                                                    0.9069019f, 0.9369298f, 0.9679521f, 1f, 1f, 1f, 1f, 1f,
                                                    1f, 1f, 1f, 1f, 1f, 1f, 1f };
                    break;
                case CameraLens.ComputarAG4Z2812KCSMPIR:
                    FriendlyName = "5-10 mm";
                    // Same layout as the table above, with more leading zeros.
                    RelativeApertureTable = new[] { 0, 0, 0, 0, 0, 0.001363622f, 0.002682696f, 0.004627071f, 0.007196857f, 0.01f,
                                                    0.013257114f, 0.017247839f, 0.021816019f, 0.027080273f, 0.032680277f, 0.039438315f, 0.046707623f, 0.054286756f,
                                                    0.06250552f, 0.07196857f, 0.08286428f, 0.09540955f, 0.10985412f, 0.122969076f, 0.13764977f, 0.1526418f,
                                                    0.16926666f, 0.18770221f, 0.2061986f, 0.22651765f, 0.24883896f, 0.27335984f, 0.2919484f, 0.31180105f,
                                                    0.33300364f, 0.35564804f, 0.3762792f, 0.39810717f, 0.42120138f, 0.44563532f, 0.47148663f, 0.49417132f,
                                                    0.5179475f, 0.54286754f, 0.5689866f, 0.59636235f, 0.6250552f, 0.6490003f, 0.6738627f, 0.6996776f,
                                                    0.7264814f, 0.7528955f, 0.78027f, 0.80863976f, 0.8372538f, 0.8676955f, 0.899244f, 0.9310641f,
                                                    0.96491665f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
                    break;
                // Both lens values share one aperture table; only the display name differs, chosen
                // by which value was passed.
                case CameraLens.ComputarAG6Z8516KCSMPwithComputar1p5X:
                case CameraLens.ComputarAG6Z8516KCSMP:
                    FriendlyName = cameraLens == CameraLens.ComputarAG6Z8516KCSMPwithComputar1p5X ? "13-75 mm" : "8.5-50 mm";
                    RelativeApertureTable = new[] { 0, 0, 0, 0, 0.000519513f, 0.001648638f, 0.003429006f, 0.005693138f, 0.008445114f, 0.011512299f, 0.015693458f, 0.020508155f, 0.026799984f, 0.03162278f,
                                                    0.037313454f, 0.044028196f, 0.05195129f, 0.06044294f, 0.07032258f, 0.08181709f, 0.09519043f, 0.10767382f, 0.12179428f, 0.13776654f, 0.15583341f,
                                                    0.17137401f, 0.18846442f, 0.20725918f, 0.22792825f, 0.2445565f, 0.26239783f, 0.28154075f, 0.30208024f, 0.32411817f, 0.34776384f, 0.36603713f,
                                                    0.38527066f, 0.40551478f, 0.42682263f, 0.4492501f, 0.47285604f, 0.49770236f, 0.52385426f, 0.5513803f, 0.58035266f, 0.6108474f, 0.634453f,
                                                    0.6589708f, 0.684436f, 0.71088535f, 0.7383568f, 0.76688987f, 0.79652554f, 0.8273065f, 0.8592769f, 0.8924828f, 0.9269719f, 0.9627938f, 1f,
                                                    1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };
                    break;
                case CameraLens.KawadenKVM2812NPIR:
                case CameraLens.KawadenKVM2812NPIRwithComputar1p5X:
                    FriendlyName = cameraLens == CameraLens.KawadenKVM2812NPIRwithComputar1p5X ? "4.2-18 mm" : "2.8-12 mm";
                    // No measured table exists here, so 90 evenly spaced steps are generated.
                    RelativeApertureTable = DefaultRelativeApertureTable(90);
                    break;
                default:
                    FriendlyName = "-";
                    // Any value not matched above, including UnknownLens, falls back to a
                    // generated 75-step table.
                    RelativeApertureTable = DefaultRelativeApertureTable(75);
                    break;
            }

            IrisMinFraction = 0.01f;
        }

        /// <summary>
        /// Builds a linear table of stepCount entries. Indices 0 and 1 are 0, the middle entries
        /// rise by 1/(stepCount-3), and the last two reach 1. For stepCount 5 the step is 0.5 and
        /// the result is {0, 0, 0.5, 1, 1}.
        /// </summary>
        public static float[] DefaultRelativeApertureTable(int stepCount)
        {
            // Rejecting fewer than 5 steps keeps the divisor stepCount - 3 at 2 or more.
            if (stepCount < 5)
            {
                throw new ArgumentOutOfRangeException("stepCount", "stepCount should be at least 5");
            }

            var table = new float[stepCount];
            table[0] = 0;
            table[stepCount - 1] = 1;

            float step = 1f / (stepCount - 3);

            float n = 0f;
            // Fills indices 1 through stepCount-2. Because n starts at 0, index 1 repeats the 0 at
            // index 0, and index stepCount-2 holds the sum of stepCount-3 steps, which is about 1
            // after float rounding.
            for (int i = 1; i < stepCount - 1; i++)
            {
                table[i] = n;
                n += step;
            }

            return table;
        }
    }
}
