/*
 * Contract for a named, reshapeable block of floats that can be counted, indexed by offset, and
 * copied to or from float arrays or image bytes.
 */
using System;

namespace DeepLearningInterop
{

	public interface IBlob : IDisposable
	{

		string Name { get; }



		int[] Shape { get; }

		void Reshape(int[] newShape);

		int CountFromDim(int startDim);

		int Count { get; }


		/// <summary>
		/// Arguments follow the ShapeIndex order of number, channel, then y and x, and y and x
		/// default to 0.
		/// </summary>
		int Offset(int number, int channel, int y = 0, int x = 0);



		void CopyTo(float[] destinationArray, int blobOffset = 0, int count = 0);

		void CopyImageFrom(byte[] sourceArray, int number, int channel,
							float scale = 1F, float bias = 0F, int subtractMean = 2);

		void CopyFrom(float[] sourceArray, int blobOffset = 0, int count = 0);


		void CopyAndNormalizeImageFrom(byte[] pixels, int number = 0, int channel = 0);


	}//interface IBlob

}
