/*
 * Bit flags for transform error conditions and the view transform. Each member is a distinct power
 * of two, so they combine with |, for example AddExistingRow | DelMissingRow = 3. ViewTransform
 * sits apart at 256.
 */
using System;

namespace Lantedor.Deployment
{
    [Flags]
    public enum TransformErrors
    {
        None = 0,

        /// <summary>
        /// Add existing row.
        /// </summary>
        AddExistingRow = 1,

        /// <summary>
        /// Delete missing row.
        /// </summary>
        DelMissingRow = 2,

        /// <summary>
        /// Add existing table.
        /// </summary>
        AddExistingTable = 4,

        /// <summary>
        /// Delete missing table.
        /// </summary>
        DelMissingTable = 8,

        /// <summary>
        /// Update missing row.
        /// </summary>
        UpdateMissingRow = 16,

        /// <summary>
        /// Change code page.
        /// </summary>
        ChangeCodePage = 32,

        /// <summary>
        /// View transform.
        /// </summary>
        ViewTransform = 256
    }
}
