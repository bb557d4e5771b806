using System;

namespace Lantedor.UnitSimulator.Entity
{
    public class Entity
    {
        public event EventHandler CustomEvent;

        protected Unit m_unit;
        protected Common.Logger Logger;
        public int EntityNbr { get; private set; }

        public UnitXMLConfig UnitXmlConfig
        {
            get { return m_unit.XMLConfig; }
        }

        public Entity(int entityNumber, Unit unit)
        {
            EntityNbr = entityNumber;
            m_unit = unit;
        }

        public virtual void SetValue(string param, string value) {}

        public class CustomEventArgs : EventArgs
        {
            public string EntityType { get; set; }
            public string EventType { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// EntityType must be implementing process and event nodes of the XML
        /// EventType must be have a behavior asociated in the EmulatedUnit XML file
        /// Value is the value passed when the value is triggered
        /// </summary>
        public void TriggerCustomEvent(string eventType, string value)
        {
            var handler = CustomEvent;
            if (handler != null)
            {
                handler(this, new CustomEventArgs()
                {
                    EntityType = GetType().Name,
                    EventType = eventType,
                    Value = value
                });
            }
        }


    }
}
