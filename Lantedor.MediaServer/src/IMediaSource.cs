using System;

namespace Lantedor.MediaServer
{
    /// <summary>
    /// Defines a class as a media source.
    /// </summary>
    public abstract class IMediaSource : IDisposable
    {
        /// <summary>
        /// Gets a text description of the media sent by this source.
        /// </summary>
        public abstract string MediaDescription { get; }

        /// <summary>
        /// Gets the base URL path of the content being offered (to be used by HTTP handlers to download content associated with this source)
        /// </summary>
        public abstract string ContentBaseUrlPath { get; }

        /// <summary>
        /// Starts the source.
        /// </summary>
        public abstract void Start();

        /// <summary>
        /// Starts the source using specified playback parameters.
        /// </summary>
        public virtual void Start(MediaPlaybackParams playParams)
        {
            Start();
        }

        /// <summary>
        /// Pause the source. Start resumes the source.
        /// </summary>
        public virtual void Pause()
        {
        }

        /// <summary>
        /// Stop the source and all its outputs.
        /// </summary>
        public abstract void Stop();

        /// <summary>
        /// Releases the resources held by the source.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Frame rate as integer. The precise frame rate can be retrieve in the fraction stream descriptor field.
        /// </summary>
        public virtual int FrameRate { get; set; } //0 Means unknown...

        /// <summary>
        /// Sampling rate for audio streams.
        /// </summary>
        public virtual int SamplingRate { get; set; }

        /// <summary>
        /// Bits per audio sample.
        /// </summary>
        public virtual int BitsPerSample { get; set; }
                
        /// <summary>
        /// Gets the Rtp-Info that would be sent by the source.
        /// </summary>
        public virtual string RtpInfo
        {
            get { return string.Empty; }
        }

        //Events
        public event OnSendDataDel OnSendData;
        public event OnSendDataSecondaryDel OnSendDataSecondary;

        public void Send(IMediaBuffer buffer)
        {
            if (OnSendData != null)
            {
                OnSendData(this, new MediaSourceArgs(buffer));
            }
            else
            {
                buffer.Release();    
            }
        }

        public void SendSecondary(IMediaBuffer buffer)
        {
            if (OnSendDataSecondary != null)
            {
                OnSendDataSecondary(this, new MediaSourceArgs(buffer));
            }
            else
            {
                buffer.Release();
            }
        }
    }
}
