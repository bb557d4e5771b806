/*
 * Holds colour correction matrices and picks one per sensor type and lighting preset. Each
 * ColorAdaptationMatrix carries a 3x3 matrix, three offsets and three pre-multipliers, and each
 * preset stores a diagonal and a full matrix as a pair. FromPreset looks the pair up in the table
 * chosen by GetColorAdaptationMatrices. It blends the two matrices with Interpolate by a
 * full-matrix weight, then scales the result with AddExtraGain. A Custom preset skips the table
 * and the blend but still takes the extra gain.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EvoInterfaceControl.ContextControl;
using Lantedor.CameraExposureUtilities;

namespace EvoInterfaceControl
{
    [Obfuscation(Exclude = true)]
    public class ColorAdaptationMatrix
	{
		/// <summary>
		/// Row-major coefficients: Mrc is row r, column c, read from matrix[r-1, c-1] by the array
		/// constructor.
		/// </summary>
		public readonly double M11, M12, M13;
		public readonly double M21, M22, M23;
		public readonly double M31, M32, M33;
		/// <summary>
		/// Offsets are scaled together with the matrix by AddExtraGain and blended linearly by
		/// Interpolate.
		/// </summary>
		public readonly double O1, O2, O3;
        /// <summary>
        /// Pre-multipliers are never scaled by AddExtraGain, and Interpolate divides the diagonal
        /// terms by the full matrix's values.
        /// </summary>
        public readonly double P1, P2, P3;

        /// <summary>
        /// Default identity matrix.
        /// </summary>
		public ColorAdaptationMatrix()
        {
            // Offsets and off-diagonal terms keep the double default of 0, which leaves the
            // identity matrix with unit pre-multipliers.
            M11 = M22 = M33 = 1.0;
            P1 = P2 = P3 = 1.0;
        }

		public ColorAdaptationMatrix(double[,] matrix, double[] offsets, double[] preMultiplyers)
		{
		    // The matrix must be exactly 3x3 and both arrays must hold exactly three entries, or
		    // ArgumentException is thrown. A null argument fails earlier with
		    // NullReferenceException.
		    if (matrix.GetLength(0) != 3 || matrix.GetLength(1) != 3 || offsets.Length != 3 || preMultiplyers.Length != 3)
		    {
		        throw new ArgumentException("Invalid matrix dimension");
		    }

			M11 = matrix[0, 0];
			M12 = matrix[0, 1];
			M13 = matrix[0, 2];
			M21 = matrix[1, 0];
			M22 = matrix[1, 1];
			M23 = matrix[1, 2];
			M31 = matrix[2, 0];
			M32 = matrix[2, 1];
			M33 = matrix[2, 2];
			O1 = offsets[0];
			O2 = offsets[1];
			O3 = offsets[2];
		    P1 = preMultiplyers[0];
		    P2 = preMultiplyers[1];
		    P3 = preMultiplyers[2];
		}

		/// <summary>
		/// Copies every field of another matrix; a null source throws NullReferenceException.
		/// </summary>
		public ColorAdaptationMatrix(ColorAdaptationMatrix matrix)
		{
			M11 = matrix.M11;
			M12 = matrix.M12;
			M13 = matrix.M13;
			M21 = matrix.M21;
			M22 = matrix.M22;
			M23 = matrix.M23;
			M31 = matrix.M31;
			M32 = matrix.M32;
			M33 = matrix.M33;
			O1 = matrix.O1;
			O2 = matrix.O2;
			O3 = matrix.O3;
			P1 = matrix.P1;
			P2 = matrix.P2;
			P3 = matrix.P3;
		}
	}

	/// <summary>
	/// A diagonal and a full matrix for one preset. Interpolate blends between them and requires
	/// Diagonal to have zero off-diagonal terms and unit pre-multipliers.
	/// </summary>
	class ColorAdaptationMatrixPair
	{
		public readonly ColorAdaptationMatrix Diagonal;
		public readonly ColorAdaptationMatrix Full;

		public ColorAdaptationMatrixPair(ColorAdaptationMatrix diagonal, ColorAdaptationMatrix full)
		{
			Diagonal = diagonal;
			Full = full;
		}
	}

	/// <summary>
	/// Base for the per-sensor preset tables. Each subclass passes its static table, so all
	/// instances of that subclass share it.
	/// </summary>
	class ColorAdaptationMatrices
	{
		readonly IReadOnlyDictionary<ColorAdaptationMatrixPreset, ColorAdaptationMatrixPair> m_presets;

		protected ColorAdaptationMatrices(IReadOnlyDictionary<ColorAdaptationMatrixPreset, ColorAdaptationMatrixPair> presets)
		{
			m_presets = presets;
		}

		/// <summary>
		/// Returns customMatrix for the Custom preset, otherwise the blend of the preset's pair at
		/// fullFactor; either way extraGain is applied afterwards. A non-Custom preset missing from
		/// the table throws KeyNotFoundException. With a gain scale of exactly 1, the result can be
		/// the stored full matrix or the customMatrix instance itself rather than a new object.
		/// </summary>
		public ColorAdaptationMatrix FromPreset(ColorAdaptationMatrixPreset preset, double fullFactor, Gain extraGain, ColorAdaptationMatrix customMatrix = null)
		{
		    ColorAdaptationMatrix result;

		    if (preset == ColorAdaptationMatrixPreset.Custom)
		    {
		        result = customMatrix;
		    }
		    else
		    {
		        var pair = m_presets[preset];
		        result = Interpolate(pair.Diagonal, pair.Full, fullFactor);
		    }

			return AddExtraGain(result, extraGain);
		}

		/// <summary>
		/// Ar0134 gets its own table and every other sensor type gets the Ar0135 table. Each call
		/// returns a new instance, but the tables behind it are static.
		/// </summary>
		public static ColorAdaptationMatrices GetColorAdaptationMatrices(ContextCameraChannelStartParameters.SensorType sensorType)
		{
		    ColorAdaptationMatrices result;
		    switch (sensorType)
		    {
		        case ContextCameraChannelStartParameters.SensorType.Ar0134:
		            result = new ColorAdaptationMatricesAr0134();
		            break;
		        default:
		            result = new ColorAdaptationMatricesAr0135();
                    break;
		    }

		    return result;
		}

		/// <summary>
		/// Multiplies all nine matrix terms and the three offsets by the gain's scale factor and
		/// keeps the pre-multipliers. For example, a scale of 2 turns the Ar0134 Fluorescent full
		/// M11 of 2.129 into 4.258 and its O1 of -329.5201 into -659.0402. A scale of exactly 1
		/// returns the input instance unchanged.
		/// </summary>
		static ColorAdaptationMatrix AddExtraGain(ColorAdaptationMatrix matrix, Gain extraGain)
		{
			var scale = extraGain.ScaleFactor;
			if (scale == 1.0)
			{
				return matrix;
			}

			return new ColorAdaptationMatrix(
				new[,] {
					{ matrix.M11 * scale, matrix.M12 * scale, matrix.M13 * scale },
					{ matrix.M21 * scale, matrix.M22 * scale, matrix.M23 * scale },
					{ matrix.M31 * scale, matrix.M32 * scale, matrix.M33 * scale },
				}, new[] { matrix.O1 * scale, matrix.O2 * scale, matrix.O3 * scale }, new []{matrix.P1, matrix.P2, matrix.P3});
		}

		/// <summary>
		/// Blends a diagonal matrix into a full one by weight fullFactor. Off-diagonal terms are
		/// the full ones times fullFactor, offsets blend linearly, and pre-multipliers are taken
		/// from the full matrix. Because the result carries the full matrix's pre-multipliers, the
		/// diagonal's share of each main-diagonal term is divided by them.
		/// </summary>
		static ColorAdaptationMatrix Interpolate(ColorAdaptationMatrix diagonal, ColorAdaptationMatrix full, double fullFactor)
		{
			// At 1 or above, the full matrix is returned as is and the diagonal checks below are
			// skipped.
			if (fullFactor >= 1.0)
			{
				return full;
			}

			// The blend only handles a diagonal matrix with unit pre-multipliers and rejects any
			// other value.
			if (diagonal.P1 != 1 || diagonal.P2 != 1 || diagonal.P3 != 1)
			{
				throw new Exception("Unsupported.");
			}

			// Only the main diagonal of the diagonal matrix is read below, so nonzero off-diagonal
			// terms are rejected rather than dropped.
			if (diagonal.M12 != 0 || diagonal.M13 != 0 ||
				diagonal.M21 != 0 || diagonal.M23 != 0 ||
				diagonal.M31 != 0 || diagonal.M32 != 0)
			{
				throw new Exception("Not really diagonal.");
			}

		    // fullFactor is not clamped below 0, so a negative value makes diagFactor exceed 1 and
		    // the result extrapolates past the diagonal matrix. Example with Ar0134 Sun at
		    // fullFactor 0: M11 = 1.714 / 1.3222 ≈ 1.2963 with P1 = 1.3222, and O1 = -495.4406. At
		    // fullFactor 0.5, O1 = (-495.4406 + -516.1362) / 2 = -505.7884.
		    var diagFactor = 1.0 - fullFactor;
			return new ColorAdaptationMatrix(
				new[,] {
					{ diagonal.M11 * diagFactor / full.P1 + full.M11 * fullFactor, full.M12 * fullFactor, full.M13 * fullFactor },
					{ full.M21 * fullFactor, diagonal.M22 * diagFactor / full.P2 + full.M22 * fullFactor, full.M23 * fullFactor },
					{ full.M31 * fullFactor, full.M32 * fullFactor, diagonal.M33 * diagFactor / full.P3 + full.M33 * fullFactor },
				}, new[] { diagonal.O1 * diagFactor + full.O1 * fullFactor, diagonal.O2 * diagFactor + full.O2 * fullFactor, diagonal.O3 * diagFactor + full.O3 * fullFactor },
				new[] { full.P1, full.P2, full.P3 });
		}
	}

	/// <summary>
	/// Preset table for the Ar0134 sensor. Every diagonal entry has unit pre-multipliers and zero
	/// off-diagonal terms, as Interpolate requires.
	/// </summary>
	class ColorAdaptationMatricesAr0134 : ColorAdaptationMatrices
	{
		public ColorAdaptationMatricesAr0134() : base(s_Presets) { }

		/// <summary>
		/// Holds six presets: Fluorescent, Sun, Cloud, Incandescent, YellowSpot and WhiteSpot.
		/// Custom has no entry because FromPreset handles it before any lookup. The table is
		/// static, so it is built once per type.
		/// </summary>
		static readonly Dictionary<ColorAdaptationMatrixPreset, ColorAdaptationMatrixPair> s_Presets =
			new Dictionary<ColorAdaptationMatrixPreset, ColorAdaptationMatrixPair>
			{
				{
					ColorAdaptationMatrixPreset.Fluorescent,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.4651, 0, 0},
							{0, 1.0759, 0},
							{0, 0, 2.4387}
						}, new[] {-423.4926, -311.0127, -704.9317}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.129, -0.3773, -0.6713},
							{-0.625, 1.6947, 0.0049},
							{-0.0262, -0.8854, 4.7232}
						}, new[] {-329.5201, -305.5798, -1101.5703}, new[] {1.028, 1.0, 1.0}))
				},
				{
					ColorAdaptationMatrixPreset.Sun,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.714, 0, 0},
							{0, 1.076, 0},
							{0, 0, 1.385}
						}, new[] {-495.4406, -311.0281, -400.361}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.0696, -0.5701, -0.304},
							{-0.499, 1.7033, -0.1434},
							{0.0428, -0.8297, 1.9693}
						}, new[] {-516.1362, -249.7492, -489.5973}, new[] {1.3222, 1.0, 1.2526}))
				},
				{
					ColorAdaptationMatrixPreset.Cloud,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.7146, 0, 0},
							{0, 1.076, 0},
							{0, 0, 1.3752}
						}, new[] {-495.6163, -311.0281, -397.524}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.0659, -0.6117, -0.2482},
							{-0.4614, 1.6122, -0.0878},
							{0.0465, -0.7431, 1.866}
						}, new[] {-523.8446, -258.236, -471.5828}, new[] {1.3222, 1.0, 1.2396}))
				},
				{
					ColorAdaptationMatrixPreset.Incandescent,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.225, 0, 0},
							{0, 1.0759, 0},
							{0, 0, 1.3207}
						}, new[] {-354.1005, -311.0127, -381.7652}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.637, 0.1676, -1.7697},
							{-1.6429, 4.0066, -1.2721},
							{-1.482, 0.633, 2.1096}
						}, new[] {-93.3129, -223.1795, -616.9501}, new[] {1.0, 1.0473, 1.4}))
				},
				{
					ColorAdaptationMatrixPreset.YellowSpot,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.162, 0, 0},
							{0, 1.0759, 0},
							{0, 0, 4.712}
						}, new[] {-335.881, -311.0127, -1362.0422}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{3.0098, -1.8882, -0.0762},
							{-1.5194, 2.1062, 0.8408},
							{0.1006, -1.9285, 3.8379}
						}, new[] {-186.3121, -1180.633, -3771.122}, new[] {1.0, 1.0944, 3.9231}))
				},
				{
					ColorAdaptationMatrixPreset.WhiteSpot,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.7754, 0, 0},
							{0, 1.0759, 0},
							{0, 0, 2.2289}
						}, new[] {-513.1892, -311.0127, -644.2789}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.115, -0.7256, -0.1583},
							{-0.4689, 1.3835, 0.2139},
							{0.0809, -0.7355, 3.1929}
						}, new[] {-528.1571, -293.7953, -843.7608}, new[] {1.2902, 1.0, 1.1119}))
				}
			};
	}

	/// <summary>
	/// Preset table for the Ar0135 sensor, also used for every sensor type other than Ar0134.
	/// </summary>
	class ColorAdaptationMatricesAr0135 : ColorAdaptationMatrices
	{
		public ColorAdaptationMatricesAr0135() : base(s_Presets) { }

		/// <summary>
		/// Holds the same six presets as the Ar0134 table, each with a unit-pre-multiplier diagonal
		/// matrix that Interpolate accepts.
		/// </summary>
		static readonly Dictionary<ColorAdaptationMatrixPreset, ColorAdaptationMatrixPair> s_Presets =
			new Dictionary<ColorAdaptationMatrixPreset, ColorAdaptationMatrixPair>
			{
				{
					ColorAdaptationMatrixPreset.Fluorescent,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.4368, 0, 0},
							{0, 1.0408, 0},
							{0, 0, 2.7526}
						}, new[] {-230.5817, -167.0301, -441.7499}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{1.9532, -0.3692, -0.454},
							{-0.5159, 1.3862, 0.1796},
							{-0.016, -0.702, 3.8826}
						}, new[] {-167.4718, -173.9722, -626.8303}, new[] {1.0001, 1.0, 1.1909}))
				},
				{
					ColorAdaptationMatrixPreset.Sun,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.8221, 0, 0},
							{0, 1.0403, 0},
							{0, 0, 1.4146}
						}, new[] {-288.9621, -164.9786, -224.3434}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{1.9928, -0.4555, -0.4046},
							{-0.5466, 1.7748, -0.2007},
							{-0.1129, -0.5667, 1.7888}
						}, new[] {-303.1861, -112.903, -260.5579}, new[] {1.4574, 1.0, 1.3273}))
				},
				{
					ColorAdaptationMatrixPreset.Cloud,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.7325, 0, 0},
							{0, 1.0403, 0},
							{0, 0, 1.5214}
						}, new[] {-274.7631, -164.9786, -241.2803}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{1.8097, -0.3909, -0.3067},
							{-0.4279, 1.5991, -0.1405},
							{-0.0225, -0.5619, 1.7029}
						}, new[] {-276.4873, -125.7316, -288.302}, new[] {1.4194, 1.0, 1.4163}))
				},
				{
					ColorAdaptationMatrixPreset.Incandescent,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.2558, 0, 0},
							{0, 1.0398, 0},
							{0, 0, 1.4995}
						}, new[] {-197.0424, -163.1583, -235.2833}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.1875, -0.0057, -1.1636},
							{-0.7737, 2.7109, -0.9181},
							{-0.7714, 0.6074, 1.2731}
						}, new[] {-70.1355, -75.6116, -280.902}, new[] {1.0346, 1.0, 1.556}))
				},
				{
					ColorAdaptationMatrixPreset.YellowSpot,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.2558, 0, 0},
							{0, 1.0398, 0},
							{0, 0, 1.4995}
						}, new[] {-197.0424, -163.1583, -235.2833}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{2.1875, -0.0057, -1.1636},
							{-0.7737, 2.7109, -0.9181},
							{-0.7714, 0.6074, 1.2731}
						}, new[] {-70.1355, -75.6116, -280.902}, new[] {1.0346, 1.0, 1.556}))
				},
				{
					ColorAdaptationMatrixPreset.WhiteSpot,
					new ColorAdaptationMatrixPair(
						new ColorAdaptationMatrix(new[,]
						{
							{1.5066, 0, 0},
							{0, 1.0393, 0},
							{0, 0, 2.6802}
						}, new[] {-233.5639, -161.1231, -415.4994}, new[] {1.0, 1.0, 1.0}),
						new ColorAdaptationMatrix(new[,]
						{
							{1.7251, -0.3825, -0.2913},
							{-0.5298, 1.5699, -0.0047},
							{-0.0586, -0.6681, 1.8723}
						}, new[] {-164.7252, -138.9318, -593.5021}, new[] {1.2498, 1.0, 2.4407}))
				}
			};
	}
}
