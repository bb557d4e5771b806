/*
 * Holds one flag allowing read triggers from the API, with equality based only on that flag.
 */
using System.Diagnostics.CodeAnalysis;
using System.Xml.Serialization;

namespace Lantedor.LicensePlateManagement.PlateReader.Configuration
{
    [XmlRootAttribute]
    public class SecuritySettings
    {
        public bool AllowReadTriggerFromApi { get; set; }

        /// <summary>
        /// Typed comparison used by the object overload; null gives false.
        /// </summary>
        public bool Equals(SecuritySettings obj)
        {
            if (obj == null)
                return false;

            return (AllowReadTriggerFromApi == obj.AllowReadTriggerFromApi);
        }

        public override bool Equals(object obj)
        {
            var securitySettings = obj as SecuritySettings;

            if (securitySettings == null)
                return false;

            return Equals(securitySettings);
        }

        /// <summary>
        /// Hashes the same flag Equals compares.
        /// </summary>
        public override int GetHashCode()
        {
            return AllowReadTriggerFromApi.GetHashCode();
        }
    }
}
