/*
 * Handler signature for a received frame's pixel bytes plus its context metadata.
 */
namespace EvoInterfaceControl.ContextControl
{
    public delegate void NewContextImageReceivedDelegate(byte[] pixels, IContextImageMetaData metaData);
}
