/*
 * Defines a serializable host record for fixed plate-reader and Sharp units, identified by a Guid.
 * Its main application is whichever attached application has the PlateReaderServer or SharpOS
 * type. Assigning a main application replaces every such application. Cloning rebuilds a new host
 * by assigning a cloned main application first and then adding a clone of each application.
 */
namespace Lantedor.Updater.Shared.Communication.DataContracts
{
    using System;
    using System.Linq;
    using System.Runtime.Serialization;
    using Lantedor.Updater.Shared.Enumerations;

    /// <summary>
    /// Fixed host => For LPR/Sharp and generic Sharp
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/Lantedor.Updater.Shared.Entities", Name = "FixedSharpHost")]
    public sealed class FixedSharpHost : SharpHost
    {
        #region Properties

        [DataMember]
        public Guid Id { get; set; }

        /// <summary>
        /// The main application running on the LPR plugin (plate reader server or sharp)
        /// </summary>
        public override Application MainApplication
        {
            // Takes the first PlateReaderServer or SharpOS application and returns null if there
            // is none, or if that first match is not a ClientApplication.
            get { return Applications.Where(a => a.Type == ApplicationType.PlateReaderServer || a.Type == ApplicationType.SharpOS).Select(a => a as ClientApplication).FirstOrDefault(); }
            set
            {
                // A null value is ignored, so the existing main application stays in place.
                if (value == null) return;

                // Patroller 2.0: Only 1 version
                var previousMainApplication = Applications.Where(app => app.Type == ApplicationType.PlateReaderServer || app.Type == ApplicationType.SharpOS).ToList();

                if (previousMainApplication.Count != 0)
                {
                    foreach (var a in previousMainApplication)
                    {
                        // Every matching application is removed, so after AddApplication only the
                        // new value has one of the two main types.
                        RemoveApplication(a);
                    }
                }

                AddApplication(value);
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Type is FixedSharp for a Fixed Sharp
        /// </summary>
        public override HostType Type => HostType.FixedSharp;

        /// <summary>
        /// Construction for a minimal FixedSharpHost
        /// </summary>
        public static FixedSharpHost BuildMinimumInstance(Guid entityGuid, string serialNumber, string name)
        {
            return new FixedSharpHost { SerialNumber = serialNumber, Id = entityGuid, Name = name };
        }

        /// <summary>
        /// Return the deep clone of FixedSharpHost.
        /// </summary>
        /// <returns></returns>
        public override object Clone()
        {
            // The initializer runs the MainApplication setter, which ignores null and otherwise
            // adds the cloned main application before the loop below adds clones of all current
            // applications.
            var clone = new FixedSharpHost
            {
                MainApplication = MainApplication == null ? null : (Application) MainApplication.Clone(),
                SerialNumber = SerialNumber,
                Name = Name,
                Id = Id
            };

            foreach (var application in Applications)
            {
                clone.AddApplication((Application)application.Clone());
            }

            return clone;
        }
        
        #endregion

        #region Implement object base type

        public override bool Equals(object obj)
        {
            var fixedSharpHost = obj as FixedSharpHost;

            // Requires the other object to be a FixedSharpHost, then defers to the base
            // comparison; Id is not compared here and is exposed through HasId instead.
            return fixedSharpHost != null && base.Equals(fixedSharpHost);
        }

        public override int GetHashCode()
        {
            // XORing in the type's hash keeps the hash consistent with Equals, which only matches
            // FixedSharpHost instances.
            return typeof(FixedSharpHost).GetHashCode() ^ base.GetHashCode();
        }

        public override bool HasId(Guid id)
        {
            return Id == id;
        }

        #endregion
    }
}
