/*
 * Declares a disposable H.264 unit. Callers start it with an input frame rate, push raw images per
 * video input, read and write parameters as name/value string pairs, query encoder status and RTSP
 * streams, and receive StreamingChanged notifications.
 */
using System;
using System.Collections.Generic;

namespace Sharp.DualH264Streamer
{
    public interface IH264Unit : IDisposable
    {
        event StreamingChangedDelegate StreamingChanged;

        void Start(int inputFrameRate);
        void Stop();
        /// <summary>
        /// Success comes back as the bool result, and frmLengh is passed apart from the array's own
        /// length.
        /// </summary>
        bool SendImage(int videoInput, Byte[] image, int frmLengh, ulong imgNumber, TimeSpan imgStamp);
        bool GetEncoderStatus(int videoInput, out Dictionary<string, string> encoderStatusDict);
        List<Tuple<string, string>> GetParameterValues(IEnumerable<string> parameterList);
        string GetParameterValue(string parameter);
        List<Tuple<string, string>> SetParameterValues(List<Tuple<string, string>> parameterList);
        bool IsRunning(int videoInput);
        List<RtspStreamInfos> GetStreamsList();
    }

    /// <summary>
    /// Carries a stream number and a started flag to StreamingChanged subscribers.
    /// </summary>
    public delegate void StreamingChangedDelegate(int streamNumber, bool started);
}
