/*
 * Maps input and output names to on/off states in two dictionaries. Both are created empty in the
 * constructor, so a new instance has no null map unless a caller assigns one.
 */
using System.Collections.Generic;

namespace Lantedor.LicensePlateManagement.Sharp.Common.Entities
{
    public class IoStates
    {
        #region Constructors

        public IoStates()
        {
            Inputs = new Dictionary<string, bool>();
            Outputs = new Dictionary<string, bool>();
        }

        #endregion Constructors

        #region Properties

        public Dictionary<string, bool> Inputs { get; set; }

        public Dictionary<string, bool> Outputs { get; set; }

        #endregion Properties
    }
}
