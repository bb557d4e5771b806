/*
 * Multicast settings read from the GeneralSettings configuration (section "multicast"):
 * SenderAddMembership makes the UDP sender join the group it streams to.
 */
using Lantedor.Configuration;

namespace Lantedor.MediaServer
{
    [ConfigurationClass(DefaultName = "multicast")]
    public class MulticastConfigurationSection
    {
        [ConfigurationProperty(Name = "SenderAddMembership", DefaultValue = false, IsRequired = false)]
        public bool SenderAddMembership { get; set; }
    }
}
