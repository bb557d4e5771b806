/*
 * Keeps three maps that tie media sources, their outputs and client sessions together: sources and
 * their output lists keyed by stream URL, and per-session maps from URL to output. Sources are
 * registered first. Sessions then Subscribe to add an output to a source's list, and Play starts
 * the output and the source. Unsubscribe drops output references through StopOutput, which stops a
 * source once its list empties. Buffers raised by a source's events fan out through SendData to
 * every output in its list, with the shared args reference-counted per output. Session
 * dictionaries are always locked before source output lists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Lantedor.MediaServer
{
    using Lantedor.Memory;
    using Lantedor.UnitSimulator.Common;

    /// <summary>
    /// Handles media sources and manages all mapping between sources and subscribers.
    /// </summary>
    internal class MediaStreamer : IDisposable
    {
        // Flag: Has Dispose already been called?
        private bool m_disposed;

        private Logger m_logger;

        //List of sources on the Media Server, the dictionary key is the URL of the stream.
        private ConcurrentDictionary<string, IMediaSource> m_sourceMap = new ConcurrentDictionary<string, IMediaSource>();

        //Output info of each source.
        private ConcurrentDictionary<string, List<MediaOutput>> m_sourceOutputsMap = new ConcurrentDictionary<string, List<MediaOutput>>();

        /// <summary>
        /// Gets the number of subscribers to this streamer.
        /// </summary>
        public int SubscribersCount => m_subscriberMap.Count;

        // sessionId, map<rtspUrl, Mediaoutput>
        private ConcurrentDictionary<string, Dictionary<string, MediaOutput>> m_subscriberMap = new ConcurrentDictionary<string, Dictionary<string, MediaOutput>>();

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaStreamer"/> class.
        /// </summary>
        /// <param name="logger">The logger to use</param>
        public MediaStreamer(Logger logger)
        {
            this.m_logger = logger;
        }

        /// <summary>
        /// Releases all resources used by this object.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);  // Dispose of unmanaged and managed resources.
            GC.SuppressFinalize(this);  // Because we have implemented Dispose, call SuppressFinalize to boost performance
        }

        // dispose contained-objects
        // if "disposing" is true, the method has been called by user. Otherwise, it is called by destroy.
        private void Dispose(bool disposing)
        {
            // If you need thread safety, use a lock around these  
            // operations, as well as in your methods that use the resource. 
            if (!this.m_disposed)
            {
                if (disposing)
                {
                    // Clean up sources...
                    var sources = new IMediaSource[m_sourceMap.Values.Count];
                    // The values are copied into a fixed array first because UnregisterSource
                    // removes each source from m_sourceMap while the loop runs.
                    m_sourceMap.Values.CopyTo(sources, 0);
                    foreach (var source in sources)
                    {
                        // Unregistering before disposing detaches the event handlers and stops the
                        // source's outputs, so no buffer reaches them from a source being torn
                        // down.
                        this.UnregisterSource(source);
                        source.Dispose();
                    }
                }
                // Indicate that the instance has been disposed.
                this.m_disposed = true;
            }
        }

        /// <summary>
        /// Registers a media source, replacing and disposing any source already registered on the same URL.
        /// </summary>
        public void RegisterSource(IMediaSource source)
        {
            // SendData and SendDataSecondary receive the source itself as the sender and look up
            // its outputs by its ContentBaseUrlPath.
            source.OnSendData += SendData;
            source.OnSendDataSecondary += SendDataSecondary;

            // Sources are keyed by ContentBaseUrlPath. A second registration on the same path
            // stops all outputs of the old source and disposes it, and the new source begins with
            // an empty output list, so existing outputs must subscribe again.
            IMediaSource oldSource;
            if (this.m_sourceMap.TryGetValue(source.ContentBaseUrlPath, out oldSource))
            {
                this.UnregisterSource(oldSource);
                oldSource.Dispose();
            }
            this.m_sourceMap.TryAdd(source.ContentBaseUrlPath, source);
            this.m_sourceOutputsMap.TryAdd(source.ContentBaseUrlPath, new List<MediaOutput>());
        }

        /// <summary>
        /// Detaches the handlers, stops and clears every output of the source under the list's
        /// lock, then removes both map entries; session entries in m_subscriberMap that point at
        /// those outputs are left in place.
        /// </summary>
        public void UnregisterSource(IMediaSource source)
        {
            source.OnSendData -= SendData;
            source.OnSendDataSecondary -= SendDataSecondary;

            List<MediaOutput> outputList = null;
            if (this.m_sourceOutputsMap.TryGetValue(source.ContentBaseUrlPath, out outputList))
            {
                lock (outputList)
                {
                    foreach (MediaOutput device in outputList)
                    {
                        device.Stop();
                    }
                    outputList.Clear();
                }
            }
            this.m_sourceOutputsMap.TryRemove(source.ContentBaseUrlPath, out outputList);

            IMediaSource removedSource;
            this.m_sourceMap.TryRemove(source.ContentBaseUrlPath, out removedSource);
        }

        /// <summary>
        /// Returns the source's media description for the URL, or an empty string when no source is
        /// registered there.
        /// </summary>
        public string GetSdp(string rtspUrl)
        {
            if (m_sourceMap.TryGetValue(rtspUrl, out var source))
            {
                return source.MediaDescription;
            }
            return String.Empty;
        }

        /// <summary>
        /// Same lookup as GetSdp, for the source's RtpInfo.
        /// </summary>
        public string GetRtpInfo(string rtspUrl)
        {
            if (m_sourceMap.TryGetValue(rtspUrl, out var source))
            {
                return source.RtpInfo;
            }
            return String.Empty;
        }

        /// <summary>
        /// Returns the live output list that SendData and StopOutput lock and modify, not a copy,
        /// so callers iterating it should lock it too; an unknown URL gives a new empty list.
        /// </summary>
        public List<MediaOutput> GetOutputInfo(string rtspUrl)
        {
            List<MediaOutput> outputList = new List<MediaOutput>();
            if (this.m_sourceMap.TryGetValue(rtspUrl, out var source))
            {
                // If the source exists but has no output list, TryGetValue sets outputList to null
                // and null is returned.
                this.m_sourceOutputsMap.TryGetValue(source.ContentBaseUrlPath, out outputList);
            }
            return outputList;
        }

        /// <summary>
        /// Returns the output a session subscribed for the URL, or null when either the session or
        /// the URL is unknown.
        /// </summary>
        public MediaOutput GetOutputInfo(string sessionId, string rtspUrl)
        {
            MediaOutput result = null;
            Dictionary<string, MediaOutput> outputList = null;
            if (this.m_subscriberMap.TryGetValue(sessionId, out outputList))
            {
                outputList.TryGetValue(rtspUrl, out result);
            }
            return result;
        }

        /// <summary>
        /// Subscribe a stream source to an existing output.
        /// </summary>
        /// <param name="sessionId">Session id of the subscriber</param>
        /// <param name="rtspUrl">Url of the stream</param>
        /// <param name="output">Output where the data stream will be sent</param>
        /// <returns>True if subscription is accepted</returns>
        public bool Subscribe(string sessionId, string rtspUrl, MediaOutput output)
        {
            var result = false;
            if (this.m_disposed)
            {
                return false;
            }
            // GetOrAdd gives every session one dictionary of URL to output, and that dictionary is
            // the lock that serialises this session's Subscribe and Unsubscribe calls.
            Dictionary<string, MediaOutput> outputList = this.m_subscriberMap.GetOrAdd(sessionId, new Dictionary<string, MediaOutput>());
            lock (outputList)
            {
                // An Unsubscribe may have removed this dictionary from m_subscriberMap while this
                // call waited for its lock; the current dictionary for the session is used instead.
                if (!this.m_subscriberMap.TryGetValue(sessionId, out var currentList) || currentList != outputList)
                {
                    return this.Subscribe(sessionId, rtspUrl, output);
                }
                // A session holds at most one output per URL; a repeated subscribe is logged and
                // returns false.
                if (!outputList.ContainsKey(rtspUrl))
                {
                    if (this.m_sourceOutputsMap.ContainsKey(rtspUrl))
                    {
                        outputList[rtspUrl] = output;
                        var sourceOutputList = this.m_sourceOutputsMap[rtspUrl];
                        // The session dictionary is locked before the source's output list, the
                        // same order Unsubscribe uses through StopOutput.
                        lock (sourceOutputList)
                        {
                            // One MediaOutput may serve several subscriptions: instead of a
                            // duplicate entry it gains a reference, and StopOutput removes it only
                            // when its Release returns zero. For example, two sessions subscribing
                            // the same output add it once and AddRef it once; the first StopOutput
                            // leaves it listed, the second removes it.
                            if (!sourceOutputList.Contains(output))
                            {
                                sourceOutputList.Add(output);
                            }
                            else
                            {
                                sourceOutputList[sourceOutputList.IndexOf(output)].AddRef();
                            }
                        }
                        this.m_logger.Info($"Subscribed source [{rtspUrl}], session [{sessionId}] to output [{output.UniqueId}]");
                        result = true;
                    }
                    else
                    {
                        this.m_logger.Warning($"*** Could not find source [{rtspUrl}]");
                        if (outputList.Count == 0)
                        {
                            this.m_subscriberMap.TryRemove(sessionId, out _);
                        }
                    }
                }
                else
                {
                    this.m_logger.Warning($"*** Subscriber [{sessionId}] already subscribed for this source [{rtspUrl}]");
                }
            }
            return result;
        }

        /// <summary>
        /// Unsubscribe a subscriber from a streaming source.
        /// </summary>
        /// <param name="sessionId">Id of the session</param>
        /// <param name="rtspUrl">Url of the stream the subscriber want to unsubscribe from</param>
        public void Unsubscribe(string sessionId, string rtspUrl)
        {
            Dictionary<string, MediaOutput> outputSessionList = null;
            if (this.m_disposed)
            {
                return;
            }
            if (this.m_subscriberMap.TryGetValue(sessionId, out outputSessionList))
            {
                lock (outputSessionList)
                {
                    MediaOutput output = null;
                    if (outputSessionList.TryGetValue(rtspUrl, out output))
                    {
                        // StopOutput drops one reference on the output and may stop the source;
                        // the session entry is removed either way.
                        StopOutput(rtspUrl, output);
                        outputSessionList.Remove(rtspUrl);
                        // A session with no remaining subscriptions is removed from
                        // m_subscriberMap, which lowers SubscribersCount.
                        if (outputSessionList.Count == 0)
                        {
                            Dictionary<string, MediaOutput> remove = null;
                            this.m_subscriberMap.TryRemove(sessionId, out remove);
                        }
                    }
                    else
                    {
                        this.m_logger.Info($"*** Subscriber [{sessionId}] did not subscribe on [{rtspUrl}] but unsubscribe was asked.");
                    }
                }
            }
            else
            {
                this.m_logger.Info($"*** Could not find specified subscriber [{sessionId}]");
            }
        }

        /// <summary>
        /// Unsubscribe a subscriber from all streaming sources.
        /// </summary>
        /// <param name="sessionId">Id of the session</param>
        public void Unsubscribe(string sessionId)
        {
            Dictionary<string, MediaOutput> outputSessionList = null;
            if (this.m_disposed)
            {
                return;
            }
            if ((this.m_subscriberMap != null) && this.m_subscriberMap.TryGetValue(sessionId, out outputSessionList))
            {
                lock (outputSessionList)
                {
                    // Each of the session's URLs gets one StopOutput call, releasing one reference
                    // per subscription.
                    foreach (var rtspUrl in outputSessionList)
                    {
                        StopOutput(rtspUrl.Key, rtspUrl.Value);

                        this.m_logger.Info($"*** Subscriber [{rtspUrl.Key}] unsubscribed from [{rtspUrl.Value}].");
                    }

                    if(outputSessionList.Count > 1)
                    {
                        this.m_logger.Info($"More than one subscribed sources [{outputSessionList.Count}] on SessionID: [{sessionId}]");
                    }
                    outputSessionList.Clear();
                }
                // The session's emptied dictionary is removed after its lock is released.
                if (!this.m_subscriberMap.TryRemove(sessionId, out outputSessionList))
                {
                    this.m_logger.Warning($"*** Could not remove specified subscriber [{sessionId}]");
                }
            }
            else
            {
                this.m_logger.Warning($"*** Could not find specified subscriber [{sessionId}]");
            }
        }

        /// <summary>
        /// Play a stream source to an output previously subscribed to.
        /// </summary>
        /// <param name="sessionId">Session Id of the subscriber</param>
        /// <param name="rtspUrl">Url of the stream to play</param>
        public bool Play(string sessionId, string rtspUrl)
        {
            return Play(sessionId, rtspUrl, null);
        }

        /// <summary>
        /// Play a stream source to an output previously subscribed to.
        /// </summary>
        /// <param name="sessionId">Session Id of the subscriber</param>
        /// <param name="rtspUrl">Url of the stream to play</param>
        /// <param name="playParams">Play parameters</param>
        public bool Play(string sessionId, string rtspUrl, MediaPlaybackParams playParams)
        {
            var result = false;
            if (this.m_disposed)
            {
                return false;
            }
            Dictionary<string, MediaOutput> outputSessionList = null;
            if (this.m_subscriberMap.TryGetValue(sessionId, out outputSessionList))
            {
                MediaOutput output = null;
                bool found;
                lock (outputSessionList)
                {
                    found = outputSessionList.TryGetValue(rtspUrl, out output);
                }
                if (found)
                {
                    // The output is started before the source is looked up; the result is true
                    // only when a source is registered on the URL.
                    output.Start();
                    if (this.m_sourceMap.ContainsKey(rtspUrl))
                    {
                        // Any non-null playParams goes to Start(playParams); null uses the
                        // parameterless Start.
                        if (playParams is object)
                        {
                            this.m_sourceMap[rtspUrl].Start(playParams);
                        }
                        else
                        {
                            this.m_sourceMap[rtspUrl].Start();
                        }

                        this.m_logger.Info($"Play source [{rtspUrl}], session [{sessionId}] to output [{output.UniqueId}]");
                        result = true;
                    }
                }
                else
                {
                    this.m_logger.Warning($"*** Subscriber [{sessionId}] did not subscribe on [{rtspUrl}] but play was asked.");
                }
            }
            else
            {
                this.m_logger.Warning($"*** Could not find specified subscriber [{sessionId}]");
            }
            return result;
        }

        /// <summary>
        /// Pause a stream source to an output previously subscribed to.
        /// </summary>
        /// <param name="sessionId">Session Id of the subscriber</param>
        /// <param name="rtspUrl">Url of the stream to play</param>
        public bool Pause(string sessionId, string rtspUrl)
        {
            // sessionId is not used: the shared source itself is paused, so the pause applies to
            // every output fed by that URL, and the result only tells whether a source is
            // registered.
            if (this.m_sourceMap.TryGetValue(rtspUrl, out var source))
            {
                source.Pause();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Volatile because SendData and SendDataSecondary read it without a lock on whatever
        /// thread raises the source events, while SetStreaming may write it from another thread.
        /// </summary>
        private volatile bool m_StreamingEnabled = true;
        private object m_lock = new object();

        /// <summary>
        /// Enable or Disable streaming from Media Server.
        /// </summary>
        public void SetStreaming(bool streaming)
        {
            // When false, every buffer raised by a source is released at once instead of being
            // sent; outputs and sources stay registered.
            m_StreamingEnabled = streaming;
        }
        public bool StreamingEnabled()
        {
            return m_StreamingEnabled;
        }

        /// <summary>
        /// Method called when a new audio or video buffer is ready to be sent.
        /// </summary>
        ///<param>Args argument</param>
        protected void SendData(object obj, MediaSourceArgs args)
        {
            // The sender is cast to IMediaSource, so only sources registered through
            // RegisterSource may raise this event.
            var source = (IMediaSource)obj;
            List<MediaOutput> outputList;
            if (m_StreamingEnabled && this.m_sourceOutputsMap.TryGetValue(source.ContentBaseUrlPath, out outputList))
            {
                MediaOutput[] virtualOutputs;
                lock (outputList)
                {
                    // Outputs are copied under the lock and sent outside it, so a slow Send does
                    // not block Subscribe or StopOutput on the same list.
                    virtualOutputs = outputList.ToArray();
                }

                if (virtualOutputs.Length == 0)
                {
                    args.Release();
                }

                int index = 0;
                foreach (var output in virtualOutputs)
                {
                    try
                    {
                        // The args arrive holding one reference. Every output but the last takes
                        // an added reference and the last inherits the original, so N outputs hold
                        // exactly N. With three outputs, AddRef runs twice and the count goes from
                        // 1 to 3. Adding before Send keeps an output that releases at once from
                        // disposing the buffer before later outputs get it.
                        if (index++ < virtualOutputs.Length - 1)
                        {
                            args.AddRef();
                        }
                        output.Send(args);
                    }
                    catch (Exception e)
                    {
                        // An exception from one output is logged and does not stop delivery to the
                        // rest.
                        this.m_logger.Warning($"***Exception: MediaStreamer SendData exception while performing send {e}");
                    }
                }
            }
            else
            {
                // With streaming disabled or no output list for the source, the single reference
                // is released here, freeing the buffer.
                args.Release();
            }
        }

        /// <summary>
        /// Method called when a new audio or video buffer is ready to be sent on the secondary streams.
        /// </summary>
        ///<param>Args argument</param>
        protected void SendDataSecondary(object obj, MediaSourceArgs args)
        {
            var source = (IMediaSource)obj;
            List<MediaOutput> outputList;
            if (m_StreamingEnabled && this.m_sourceOutputsMap.TryGetValue(source.ContentBaseUrlPath, out outputList))
            {
                // Unlike SendData, the outputs are sent to while the list is still locked, and no
                // references are added for them, so each SendSecondary receives the same args at
                // its original count.
                lock (outputList)
                {
                    var virtualOutputs = outputList.ToArray();
                    if (virtualOutputs.Length == 0)
                    {
                        args.Release();
                    }
                    foreach (var output in virtualOutputs)
                    {
                        try
                        {
                            output.SendSecondary(args);
                        }
                        catch (Exception e)
                        {
                            this.m_logger.Warning($"***Exception: MediaStreamer SendDataSecondary exception while performing send {e}");
                        }
                    }
                }
            }
            else
            {
                // Same release as in SendData when streaming is off or the source has no output
                // list.
                args.Release();
            }
        }

        /// <summary>
        /// Releases one reference on a subscribed output; only when that Release returns zero is
        /// the output stopped and removed from the source's list. Unsubscribe calls it while
        /// holding the session's dictionary lock.
        /// </summary>
        protected void StopOutput(string rtspUrl, MediaOutput output)
        {
            if (m_disposed)
            {
                return;
            }
            if (m_sourceOutputsMap.TryGetValue(rtspUrl, out var outputList))
            {
                int remainingOutputs = 0;
                lock (outputList)
                {
                    // Release is called only when the output is listed, through the list entry
                    // found by IndexOf, which matches the output by equality.
                    if (outputList.Contains(output) && (outputList[outputList.IndexOf(output)].Release() == 0))
                    {
                        m_logger.Debug($"Unsubscribed output [{output.UniqueId}] from source [{rtspUrl}]");
                        output.Stop();

                        outputList.Remove(output);
                    }
                    else
                    {
                        m_logger.Info($"Could not stop [{output.UniqueId}] on [{rtspUrl}], not on output list");
                        foreach(var op in outputList)
                        {
                            m_logger.Debug($"Output in list: [{op.UniqueId}] on [{rtspUrl}]");
                        }
                    }
                    remainingOutputs = outputList.Count;
                }
                // When remainingOutputs is zero the source is stopped but left registered with its
                // empty list, so a later Subscribe and Play can start it again.
                if (remainingOutputs == 0)
                {
                    if (this.m_sourceMap.TryGetValue(rtspUrl, out var source))
                    {
                        source.Stop();
                        m_logger.Debug($"Source [{rtspUrl}] stopped.");
                    }
                }
                else
                {
                    m_logger.Debug($"Source [{rtspUrl}] not stopped. Some outputs remain active: #[{remainingOutputs}]");
                    lock (outputList)
                    {
                        foreach(var op in outputList)
                        {
                            m_logger.Debug($"Active outputs in list: [{op.UniqueId}] on [{rtspUrl}]");
                        }
                    }
                }
            }
            else
            {
                // The URL has no output list, for example after UnregisterSource; every known URL
                // and its outputs are logged to help trace the mismatch.
                this.m_logger.Info($"Could not find [{rtspUrl}] on OutputsMap");
                foreach (var keyValue in m_sourceOutputsMap)
                {
                    this.m_logger.Info($"Url on map [{keyValue.Key}]");
                    foreach(var op in keyValue.Value)
                    {
                        m_logger.Debug($"Output in list: [{op.UniqueId}] on URL: [{keyValue.Key}]");
                    }
                }
            }
        }
    }
}
