using System;

namespace Lantedor.CodeDom
{
    /// <summary>
    /// Encapsulates the information arising from an event to call additional code.
    /// </summary>
    public class AdditionalFunctionEventArgs : EventArgs
    {
        #region AdditionalFunctionEventArgs Implementation

        /// <summary>
        /// Initializes a new instance of the <see cref="AdditionalFunctionEventArgs"/> class.
        /// </summary>
        /// <param name="name">The name of the function being called.</param>
        /// <param name="parameters">The parameters that were passed to the function.</param>
        public AdditionalFunctionEventArgs(string name, object[] parameters)
        {
            m_strName = name;
            m_arrParameters = parameters;
        }

        /// <summary>
        /// Gets all the parameters.
        /// </summary>
        /// <returns>A copy of the array containing all the parameters.</returns>
        public object[] GetParameters()
        {
            if (m_arrParameters == null)
            {
                return null;
            }

            object[] arrReturn = new object[m_arrParameters.Length];
            Array.Copy(m_arrParameters, arrReturn, arrReturn.Length);
            return arrReturn;
        }

        /// <summary>
        /// Gets the function's name as specified in the calling expression.
        /// </summary>
        public string Name
        {
            get
            {
                return m_strName;
            }
        }

        /// <summary>
        /// Gets or sets the return value of the called function.
        /// </summary>
        public object ReturnValue
        {
            get
            {
                return m_objReturnValue;
            }
            set
            {
                m_objReturnValue = value;
            }
        }
        #endregion

        #region Member Fields

        private string m_strName = string.Empty;
        private object[] m_arrParameters;
        private object m_objReturnValue;

        #endregion
    }
}
