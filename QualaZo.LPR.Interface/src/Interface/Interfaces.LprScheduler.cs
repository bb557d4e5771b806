/*
 * Combines generic scheduling and engine configuration with a Begin/End pair that runs LPR
 * asynchronously and yields an ImageInfo.
 */
using System;
using System.Runtime.InteropServices;

namespace QualaZo.LPR.Interface
{
    [ComVisible(false)]
    public interface ILprScheduler : IProcessingScheduler, ILprConfigurator
    {
        ILprResult BeginLpr(LprArguments lprArguments, AsyncCallback asyncCallback, object asyncState);
        ImageInfo EndLpr(ILprResult lprResult);
    }
}
