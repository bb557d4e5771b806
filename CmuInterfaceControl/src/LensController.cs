/*
 * Moves a lens iris, then polls until the device reports it ready or a timeout passes.
 */
using System;
using System.Threading.Tasks;
using CmuInterfaceControl.Messages;

namespace CmuInterfaceControl
{
    public class LensController : Controller,ILensController
    {
        private readonly LensType m_lensType;

        private const int QueryIntervalMilliseconds = 100;
        private const int TimeoutMilliseconds = 5000;

        public LensController(LensType lensType)
        {
            m_lensType = lensType;
        }

        public async Task<bool> MoveIrisAsync(int steps)
        {            
            Set(new LensMoveIrisMessage(m_lensType,steps));

            // 5000 / 100 gives 50 polls, so the wait lasts about five seconds plus the time the
            // queries take.
            int numberOfCycles = TimeoutMilliseconds / QueryIntervalMilliseconds;

            for(int tries=0;tries<numberOfCycles;tries++)
            {
                var response = Get(new LensQueryIrisReadyMessage(m_lensType));
                var reply = new LensQueryIrisReadyReply(response);
                if (reply.Ready)
                {
                    return true;
                }
                // The delay is awaited, but Set and Get run synchronously and block the caller
                // during each exchange.
                await Task.Delay(QueryIntervalMilliseconds);
            }
            return false;
        }
    }
}
