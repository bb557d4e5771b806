/*
 * API source kind; None is zero, so an unset value reads as None rather than Sharp.
 */
using System.Reflection;

namespace QualaZo.Common.Utilities.EnumUtility
{
    /// <summary>
    /// Source types used to define API source.
    /// <list type="number">
    ///<item><description>  None        = 0 </description></item>
    ///<item><description>  Sharp       = 1 </description></item>
    ///</list>
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum SourceType
    {
        None,
        Sharp
    }
}
