// Stand-in for the absent image processing engine (Lantedor.ImageProcessing.dll): the focus
// estimator PlateReader's Camera loads through ClassFactory<IFocusEstimator>. The focus figure is the
// gradient energy of the 8-bit image (mean of the squared horizontal and vertical differences
// between neighbouring pixels) over the whole image or a rectangle: the sharper, the higher. A
// sequence keeps the figures of its images; its result is the highest one.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Lantedor.VideoAnalytics.ImageProcessing.Interface;
using QualaZo.Common.Utilities;

namespace Lantedor.VideoAnalytics.ImageProcessing.Utilities
{
    internal sealed class FocusEstimator : IFocusEstimator
    {
        /// <summary>Images in a sequence before the focus can be estimated from it.</summary>
        private const int MinimumSequenceCount = 3;

        private readonly List<float> m_sequence = new List<float>();
        private Rectangle m_sequenceRectangle = Rectangle.Empty;

        public bool ReadyToEstimateFocus => m_sequence.Count >= MinimumSequenceCount;

        public List<float> Sequence => m_sequence;

        public int SequenceCount => m_sequence.Count;

        public float HighestSequenceFocus => m_sequence.Count == 0 ? 0f : m_sequence.Max();

        /// <summary>Place of the sharpest image in the sequence, from 0 (first) to 1 (last).</summary>
        public float RelativePeakPosition =>
            m_sequence.Count < 2 ? 0f : (float)m_sequence.IndexOf(HighestSequenceFocus) / (m_sequence.Count - 1);

        /// <summary>How much the peak stands above the sequence's weakest figure (0 to 1).</summary>
        public float SequenceQuality =>
            m_sequence.Count == 0 || HighestSequenceFocus <= 0 ? 0f : 1f - m_sequence.Min() / HighestSequenceFocus;

        public float FocusReference { get; set; }

        public void StartSequence(ISimpleImage firstImage)
        {
            StartSequence(firstImage, Rectangle.Empty);
        }

        public void StartSequence(ISimpleImage firstImage, Rectangle rectangle)
        {
            m_sequence.Clear();
            m_sequenceRectangle = rectangle;
            AddToSequence(firstImage);
        }

        public void AddToSequence(ISimpleImage nextImage)
        {
            m_sequence.Add(m_sequenceRectangle.IsEmpty ? MeasureFocus(nextImage) : MeasureFocus(nextImage, m_sequenceRectangle));
        }

        public float FinishSequence()
        {
            return HighestSequenceFocus;
        }

        /// <summary>The image's focus relative to FocusReference (its plain figure without a reference).</summary>
        public float EstimateFocus(ISimpleImage image)
        {
            var focus = MeasureFocus(image);
            return FocusReference > 0 ? focus / FocusReference : focus;
        }

        public void Reset()
        {
            m_sequence.Clear();
            m_sequenceRectangle = Rectangle.Empty;
        }

        public float MeasureFocus(ISimpleImage image)
        {
            return MeasureFocus(image, new Rectangle(0, 0, image.Width, image.Height));
        }

        public float MeasureFocus(ISimpleImage image, Rectangle rectangle)
        {
            rectangle.Intersect(new Rectangle(0, 0, image.Width, image.Height));
            if (image.Data == null || rectangle.Width < 2 || rectangle.Height < 2)
            {
                return 0f;
            }

            var data = image.Data;
            double energy = 0;
            long count = 0;
            for (int y = rectangle.Top; y < rectangle.Bottom - 1; y++)
            {
                int row = y * image.Stride;
                for (int x = rectangle.Left; x < rectangle.Right - 1; x++)
                {
                    int pixel = data[row + x];
                    int dx = data[row + x + 1] - pixel;
                    int dy = data[row + image.Stride + x] - pixel;
                    energy += dx * dx + dy * dy;
                    count++;
                }
            }
            return (float)(energy / count);
        }
    }
}
