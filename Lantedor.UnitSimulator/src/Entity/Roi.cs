/*
 * Tracks the motion level of one region inside a parent video input and turns level changes into
 * ON/OFF motion states. It uses separate on and off thresholds, read from the unit XML config, and
 * raises an event whenever the state flips.
 */
#region USING DIRECTIVES

using System;

#endregion USING DIRECTIVES

namespace Lantedor.UnitSimulator.Entity
{
    public class Roi
    {
        private int m_level;
        private MotionStates m_state;
        private readonly UnitXMLConfig m_unitXmlConfig;

        /// <summary>
        /// Setting the level can switch the state. The level is stored first, so the event reports
        /// the new value. With an on threshold of 50 and an off threshold of 30: 60 turns motion
        /// ON, 40 keeps it ON, and 20 turns it OFF.
        /// </summary>
        public int Level
        {
            get { return m_level; }

            set
            {
                m_level = value;

                // Thresholds are looked up on every set, by the parent input's entity number and
                // this region's number.
                if (State == MotionStates.OFF && value > m_unitXmlConfig.GetMotionOnThreshold(ParentVideoInput.EntityNbr, RoiNbr))
                {//motion occured
                    State = MotionStates.ON;
                    return;
                }
                else if (State == MotionStates.ON && value < m_unitXmlConfig.GetMotionOffThreshold(ParentVideoInput.EntityNbr, RoiNbr))
                {//motion end
                    State = MotionStates.OFF;
                }
            }
        }

        public VideoInput ParentVideoInput { get; private set; }

        public int RoiNbr { get; private set; }

        public MotionStates State
        {
            get { return m_state; }

            // The field is updated before the handler runs, so subscribers that read State see the
            // new value. The event fires only when the value actually changes and at least one
            // subscriber exists.
            private set
            {
                var handler = RoiMotionStateChanged;
                if (handler != null && m_state != value)
                {
                    m_state = value;
                    handler(this, new MotionEventArgs { State = value, Level = this.Level });
                }

                m_state = value;
            }
        }

        /// <summary>
        /// The sender is this Roi, and the arguments are a MotionEventArgs holding the new state
        /// and level.
        /// </summary>
        public event EventHandler RoiMotionStateChanged;

        public Roi(int roiNbr, VideoInput parentVideoInput, UnitXMLConfig unitXmlConfig)
        {
            RoiNbr = roiNbr;
            ParentVideoInput = parentVideoInput;
            m_unitXmlConfig = unitXmlConfig;
        }

        public class MotionEventArgs : EventArgs
        {
            public int Level { get; set; }

            public MotionStates State { get; set; }
        }
    }
}
