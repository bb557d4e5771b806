/*
 * Parses the metadata stored in an image's footer lines. It skips the header lines, checks a
 * data-format field and a word count against expected constants, and rebuilds 64 histogram bins
 * from pairs of 10-bit words. A failed check only clears IsValid; parsing still continues.
 */
namespace EvoInterfaceControl.AptinaControl
{
  /// <summary>
  /// Encapsulates the metadata of an Aptina sensor embedded in the image footer.
  /// </summary>
  internal class AptinaImageFooter
  {
    /// <summary>
    /// The number of histogram bins expected in the meta data.
    /// </summary>
    public const int NbHistogramBins = 64;

    public const int ExpextedDataFormat = 0x0B;
    public readonly int DataFormat;

    public const int ExpextedNumberOfWordsOnLine1 = 0x01EC;
    public readonly int NumberOfWordsOnLine1;

    public int[] HistogramGr { get { return m_histogramGr; } }
    private readonly int[] m_histogramGr = new int[NbHistogramBins];

    public readonly bool IsValid;

    /// <summary>
    /// rawMetadata must extend at least 268 bytes past the footer offset, since the last bin reads
    /// word 133.
    /// </summary>
    public AptinaImageFooter(byte[] rawMetadata, int width, int headerHeight)
    {
      IsValid = true;

      // Skips the header lines at 2 bytes per pixel: width 1280 and headerHeight 2 give offset
      // 5120.
      int metadataOffset = 2 * width * headerHeight;
      DataFormat = (rawMetadata[metadataOffset + 0] >> 4) | (rawMetadata[metadataOffset + 1] & 0x0F) << 8;

      if (DataFormat != ExpextedDataFormat)
      {
        IsValid = false;
      }

      NumberOfWordsOnLine1 = ReadWord(rawMetadata, metadataOffset, 1);

      if (NumberOfWordsOnLine1 != ExpextedNumberOfWordsOnLine1)
      {
        IsValid = false;
      }

      for (int histogramBinIndex = 0; histogramBinIndex < NbHistogramBins; ++histogramBinIndex)
      {
        int wordRadical = ReadWord(rawMetadata, metadataOffset, 6 + (2 * histogramBinIndex));
        int wordLsb = ReadWord(rawMetadata, metadataOffset, 7 + (2 * histogramBinIndex));

        // Each bin joins two 10-bit words into a 20-bit count, with the first word as the high
        // part: words 3 and 5 give 3 × 1024 + 5 = 3077.
        m_histogramGr[histogramBinIndex] = (wordRadical << 10) | wordLsb;
      }
    }

    private int ReadWord(byte[] rawMetadata, int footerOffset, int wordIndex)
    {
      int firstByteOfWordIndex = footerOffset + (2 * wordIndex);
      // Builds a 10-bit value from bits 2 to 7 of the first byte and the low 4 bits of the second
      // byte.
      return (rawMetadata[firstByteOfWordIndex] >> 2) | ((rawMetadata[firstByteOfWordIndex + 1] & 0x0F) << 6);
    }
  }
}
