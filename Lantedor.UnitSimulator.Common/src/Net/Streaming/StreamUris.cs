/*
 * Stream URIs: a builder that turns the URI text of an RTSP request into the server's Uri type,
 * the validator of the security token a request carries, and the marker of fusion stream URIs.
 */
using System;
using Lantedor.Net.Streaming.Rtsp;

namespace Lantedor.Net.Streaming
{
    public interface IRtspUriBuilder
    {
        Uri Build(string uri);
    }

    /// <summary>Decides whether a request's security token lets it through; a refused request gets 401.</summary>
    public interface IRtspSecurityTokenValidator
    {
        bool Validate(RtspRequest request);
    }

    /// <summary>A stream URI whose text form (ToString) is an RTSP URI.</summary>
    public interface IFusionStreamUri
    {
    }
}

namespace Lantedor.Net.Streaming.Rtsp
{
    /// <summary>Builds request URIs as T, a Uri type with a constructor taking the URI string.</summary>
    public class RtspUriBuilder<T> : IRtspUriBuilder where T : Uri
    {
        public Uri Build(string uri)
        {
            return (T)Activator.CreateInstance(typeof(T), uri);
        }
    }
}
