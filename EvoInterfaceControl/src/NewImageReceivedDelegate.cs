/*
 * Handler signature for a frame's raw bytes with its IImageMetaData.
 */
namespace EvoInterfaceControl
{
    public delegate void NewImageReceivedDelegate(byte[] dataBytes, IImageMetaData metaData);
}
