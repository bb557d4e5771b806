namespace Lantedor.VideoAnalytics.ImageProcessing.Interface
{
    using System.Collections.Generic;
    using QualaZo.Common.Utilities;

    /// <summary>
    /// Interface for sequence focus estimator. 
    /// </summary>
    public interface IFocusEstimator
    {
        /// <summary>
        /// Starts a new sequence with given image
        /// </summary>
        void StartSequence(ISimpleImage firstImage);

        void StartSequence(ISimpleImage firstImage, System.Drawing.Rectangle rectangle);

        /// <summary>
        /// Adds an image to the sequence.
        /// </summary>
        void AddToSequence(ISimpleImage nextImage);

        /// <summary>
        /// Finishes the sequence and returns the result.
        /// </summary>
        float FinishSequence();

        bool ReadyToEstimateFocus { get; }

        List<float> Sequence { get; }

        float EstimateFocus(ISimpleImage image);

        int SequenceCount { get; }

        float HighestSequenceFocus { get; }

        float RelativePeakPosition { get; }

        float SequenceQuality { get; }

        void Reset();

        float FocusReference { get; set; }

        float MeasureFocus(ISimpleImage image);

        float MeasureFocus(ISimpleImage image, System.Drawing.Rectangle rectangle);
    }
}
