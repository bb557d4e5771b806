/*
 * Describes the configurationPath element that ConfigurationManager reads: a required Path
 * attribute naming the override folder, and forceRoot elements placed directly under it, each with
 * a required Name.
 */
using System.Collections.Generic;

namespace Lantedor.Configuration.Core
{
    [ConfigurationClass]
    public class ConfigurationPathSection
    {
        [ConfigurationPropertyAttribute(IsRequired = true)]
        public string Path { get; set; }

        [ConfigurationCollectionAttribute(IsEmbedded = true)]
        [ConfigurationCollectionItem(Name = "forceRoot")]
        public List<ForceRootItem> ForceRootConfigurations { get; set; }
    }

    [ConfigurationClass]
    public class ForceRootItem
    {
        [ConfigurationPropertyAttribute(IsRequired = true)]
        public string Name { get; set; }
    }
}
