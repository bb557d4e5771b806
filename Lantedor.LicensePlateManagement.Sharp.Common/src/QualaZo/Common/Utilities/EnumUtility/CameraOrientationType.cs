/*
 * Camera mounting orientation with explicit numbers, so a stored or transmitted integer keeps its
 * meaning even if members are reordered. None is 2, not 0: default(CameraOrientationType) is
 * Right, so an uninitialized field reads as Right.
 */
using System.Reflection;

namespace QualaZo.Common.Utilities.EnumUtility
{
    /// <summary>
    /// Camera orientation types used to define camera orientation.
    /// <list type="number">
    ///<item><description>  Right       = 0 </description></item>
    ///<item><description>  Left        = 1 </description></item>
    ///<item><description>  None        = 2 </description></item>
    ///<item><description>  FrontCenter = 3 </description></item>
    ///</list>
    ///<list type="number">
    ///<item><description>   RearLeft           = 4 </description></item>
    ///<item><description>   RearRight          = 5 </description></item>
    ///<item><description>   RearCenter         = 6 </description></item>
    ///</list>
    /// </summary>
    [Obfuscation(Exclude = true)]
    public enum CameraOrientationType
    {
        Right       = 0,
        Left        = 1,
        None        = 2,
        FrontCenter = 3,
        RearLeft    = 4,
        RearRight   = 5,
        RearCenter  = 6,
        Fixed       = 7
    }
}
