/*
 * Represents motion detection on a region of interest of one video entity, with an on/off state
 * and a level. It writes the event out as a MotionEvent XML element.
 */
using System;
using System.Xml;

using Lantedor.UnitSimulator.Common;

namespace Lantedor.UnitSimulator.Entity
{
    public class MotionEvent : IUnitEvent
    {
        protected Int32 m_entityNbr;

        public Int32 EntityNbr
        {
            get { return m_entityNbr; }
            set { m_entityNbr = value; }
        }

        protected Int32 m_level;

        public Int32 Level
        {
            get { return m_level; }
            set { m_level = value; }
        }

        protected Int32 m_roi;

        public Int32 ROI
        {
            get { return m_roi; }
            set { m_roi = value; }
        }

        protected MotionStates m_state;

        public MotionStates State
        {
            get { return m_state; }
            set { m_state = value; }
        }

        /// <summary>
        /// Full constructor: all four values are stored as given, with no range checks.
        /// </summary>
        public MotionEvent(Int32 entityNbr, Int32 roi, MotionStates state, Int32 level)
        {
            m_entityNbr = entityNbr;
            m_roi = roi;
            m_state = state;
            m_level = level;
        }

        /// <summary>
        /// Shorthand for a region with no motion: the state defaults to OFF and the level to 0. For
        /// example, MotionEvent(2, 1) serializes as EntityNbr 2, ROI 1, State off, Level 0.
        /// </summary>
        public MotionEvent(Int32 entityNbr, Int32 roi)
        {
            m_entityNbr = entityNbr;
            m_roi = roi;
            m_state = MotionStates.OFF;
            m_level = 0;
        }

        /// <summary>
        /// Attributes appear in the order EntityNbr, ROI, State, Level. The element is created by
        /// doc but not attached to it.
        /// </summary>
        public XmlElement GetXmlEventDescription(XmlDocument doc)
        {
            XmlElement eventXml = doc.CreateElement("MotionEvent");

            XmlAttribute entityNbr = doc.CreateAttribute("EntityNbr");
            entityNbr.Value = EntityNbr.ToString();
            eventXml.SetAttributeNode(entityNbr);

            XmlAttribute roi = doc.CreateAttribute("ROI");
            roi.Value = ROI.ToString();
            eventXml.SetAttributeNode(roi);

            // Only MotionStates.ON gives on; every other state value is written as off.
            XmlAttribute state = doc.CreateAttribute("State");
            state.Value = ((State == MotionStates.ON) ? "on" : "off");
            eventXml.SetAttributeNode(state);

            XmlAttribute level = doc.CreateAttribute("Level");
            level.Value = Level.ToString();
            eventXml.SetAttributeNode(level);

            return eventXml;
        }
    }
}
