/*
 * Holds one service recovery step as a RecoverAction type and a delay, set either by the
 * constructor or through the properties.
 */
using System.Configuration.Install;
using System.ServiceProcess;

namespace Lantedor.Updater
{
    public class FailureAction
    {
        private RecoverAction m_type;
        public int Delay { get; set; }

        public RecoverAction Type
        {
            get { return m_type; }
            set { m_type = value; }
        }


        /// <summary>
        /// Leaves the type at its default value and the delay at zero.
        /// </summary>
        public FailureAction()
        {
        }

        public FailureAction(RecoverAction actionType, int actionDelay)
        {
            m_type = actionType;
            Delay = actionDelay;
        }
    }
}
