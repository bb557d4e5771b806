/*
 * Image with capture metadata: stamp and timestamp, color format, exposure index and description,
 * gain, focus quality, iris position and compression flag. Copy fills this image from another
 * IRawImage.
 */
using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Imaging;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
	public interface IRawImage : IImage
	{
		//// Properties

		////-----------------------------

		ImageStamp Stamp { get; }

		/// <summary>
		/// NONE is the first member, so an unset format reads as NONE.
		/// </summary>
		ImageColorFormat ColorFormat { get; }
				
		int ExposureIndex { get; }

        string ExposureDescription { get; }		

        float GainFactor { get; }

		/// <summary>
		/// Focus quality index as defined by Hal [0..Sharp2.Hal.Info.MaxFocusQuality].
		/// </summary>
		/// <value>The focus quality.</value>
		float FocusQuality { get; }

		double IrisPosition { get; }

		bool IsCompressed { get; }

	    DateTime TimeStamp { get; }
		
		//// Methods

		////-----------------------------

		void Copy(IRawImage sourceImage);
	}
}
