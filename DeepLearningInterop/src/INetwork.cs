/*
 * Contract for a network that runs Forward, exposes its input, output, named and per-layer blobs,
 * and has a settable batch size.
 */
using System;


namespace DeepLearningInterop
{

	public interface INetwork : IDisposable
	{

		void Forward();

		IBlob[] InputBlobs { get; }


		IBlob[] OutputBlobs { get; }


		IBlob Blob(string name);


		IBlob[] LayerBlobs(string layerName);


		int MaxBatchSize { get; }

		int BatchSize { get; set; }


		void Reshape();

		string InitializationStatus { get; }

	}//interface INetwork

}
