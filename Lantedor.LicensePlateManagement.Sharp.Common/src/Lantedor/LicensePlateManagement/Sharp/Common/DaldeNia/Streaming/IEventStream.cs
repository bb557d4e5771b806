/*
 * Receives the response stream to write to and the token that signals an aborted request.
 */
using System.IO;
using System.Threading;

namespace Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Streaming
{
	public interface IEventStream
	{
		void OnStreamAvailable(Stream outputStream, CancellationToken requestAborted);
	}
}
