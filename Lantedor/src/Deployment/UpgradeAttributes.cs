using System;

namespace Lantedor.Deployment
{
    /// <summary>
    /// The behaviors of the upgrade.
    /// </summary>
    [Flags]
    public enum UpgradeAttributes
    {
        /// <summary>
        /// Install the related products.
        /// </summary>
        MigrateFeatures = 1,

        /// <summary>
        /// Find related products, but does not actually upgrade the product.
        /// </summary>
        OnlyDetect = 2,

        /// <summary>
        /// Always install the related product, even if it fails to remove the product.
        /// </summary>
        IgnoreRemoveFailure = 4,

        /// <summary>
        /// Sets the flag ivMinInclusive in the UpgradeVersion table. This flag is used to 
        /// designate the minimum version in the range of versions being targeted by the upgrade.
        /// </summary>
        VersionMinInclusive = 256,

        /// <summary>
        /// Sets the flag ivMaxInclusive in the UpgradeVersion table. This flag is used to 
        /// designate the maximum version in the range of versions being targeted by the upgrade.
        /// </summary>
        VersionMaxInclusive = 512,

        /// <summary>
        /// Sets the flag msidbUpgradeAttributesLanguagesExclusive in the UpgradeLanguage table.
        /// This flags indicates that the list of languages in UpgradeLanguage should be treated
        /// as a blacklist, so only products with langauges outside of that list will be targeted
        /// by the search operation.
        /// </summary>
        LanguagesExclusive = 1024
    }
}
