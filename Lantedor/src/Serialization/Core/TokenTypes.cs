namespace Lantedor.Serialization.Core
{
    /// <summary>
    /// The type of the token/node in the serialized stream
    /// </summary>
    public enum TokenTypes : byte
    {
        /// <summary>
        /// No token type
        /// </summary>
        None = 0,

        /// <summary>
        /// Token for the AssemblyInfo node
        /// </summary>
        AssemblyInfo = 0x01,

        /// <summary>
        /// Token for the TypeInfo node
        /// </summary>
        TypeInfo = 0x02,

        /// <summary>
        /// Token for an ObjectReference
        /// </summary>
        ObjectReference = 0x03,

        /// <summary>
        /// Token for LooseObjectInfo node
        /// </summary>
        LooseObjectInfo = 0x04,

        /// <summary>
        /// Token for the ObjectData node
        /// </summary>
        ObjectData = 0x05,
    }
}
