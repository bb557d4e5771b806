using System.Globalization;
using System.Xml;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Events
{
    /// <summary>
    /// This class represents a input entity event.
    /// </summary>
    internal class InputPinEvent : IUnitEvent
    {
        /// <summary>
        /// Gets the entity nbr.
        /// </summary>
        public int EntityNbr { get; private set; }

        /// <summary>
        /// Gets the state of the pin.
        /// </summary>
        public InputPinState State { get; private set; }

        /// <summary>
        /// Initialize a <see cref="InputPinEvent"/>
        /// </summary>
        /// <param name="entityNumber">The entity number.</param>
        /// <param name="state">The state.</param>
        public InputPinEvent(int entityNumber, InputPinState state)
        {
            EntityNbr = entityNumber;
            State = state;
        }

        /// <summary>
        /// This method produce an xml element.
        /// </summary>
        /// <param name="doc">
        /// The document.
        /// </param>
        /// <returns>
        /// The XML element.
        /// </returns>
        public XmlElement Describe(XmlDocument doc)
        {
            var node = doc.CreateElement("InputPin");
            var entityNbrAttribute = doc.CreateAttribute("EntityNbr");
            var stateAttribute = doc.CreateAttribute("State");

            entityNbrAttribute.Value = EntityNbr.ToString(CultureInfo.InvariantCulture);
            node.SetAttributeNode(entityNbrAttribute);

            switch (State)
            {
                case InputPinState.Open:
                    stateAttribute.Value = "open";
                    break;

                case InputPinState.Close:
                    stateAttribute.Value = "close";
                    break;
            }

            node.SetAttributeNode(stateAttribute);

            return node;
        }
    }
}
