/*
 * Describes one recovery step for a failed service: which RecoverAction to take and how many
 * milliseconds to wait first; the parameterless constructor leaves both at default values.
 */
using System.ServiceProcess;

namespace Lantedor.ServiceProcess
{
    public class FailureAction
    {
        private RecoverAction m_type;

		public FailureAction()
		{
			
		}

		public FailureAction(RecoverAction actionType, int actionDelay)
		{
			m_type = actionType;
			Delay = actionDelay;
		}

		/// <summary>
		/// Remedial action to be taken
		/// </summary>
		public RecoverAction Type
		{
			get { return m_type; }
			set { m_type = value; }
		}

		/// <summary>
		/// Time in milliseconds to wait before taking the action
		/// </summary>
		public int Delay { get; set; }
    }
}
