/*
 * A string-keyed store of values shared by the instructions of one run. The KnownState indexer
 * uses the enum member's name as the key, so both indexers reach the same entries. Reading an
 * absent key returns null instead of throwing, and writing either adds the key or replaces its
 * value.
 */
using System.Collections.Generic;
using Lantedor.Deployer.Enumerations;

namespace Lantedor.Deployer.Runtime
{
    internal sealed class ContextState
    {
        private readonly Dictionary<string, object> m_states;

        public object this[KnownState state]
        {
            get { return this[state.ToString()]; }
            set { this[state.ToString()] = value; }
        }
        
        public object this[string name]
        {
            get
            {
                if (!m_states.ContainsKey(name))
                {
                    return null;
                }

                return m_states[name];
            }

            set
            {
                if (!m_states.ContainsKey(name))
                {
                    m_states.Add(name, value);
                    return;
                }

                m_states[name] = value;
            }
        }

        public ContextState()
        {
            m_states = new Dictionary<string, object>();
        }

        /// <summary>
        /// This tells a key stored with a null value apart from an absent key, which the indexer
        /// cannot, because both read as null.
        /// </summary>
        public bool HasState(KnownState state)
        {
            return m_states.ContainsKey(state.ToString());
        }
    }
}
