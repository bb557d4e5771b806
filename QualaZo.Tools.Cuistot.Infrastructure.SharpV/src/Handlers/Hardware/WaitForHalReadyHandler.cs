/*
 * Polls the HAL until it returns a non-empty service version, making at most request.Timeout
 * attempts about one second apart on one reused client. A connection or read error counts as a
 * failed attempt and does not end the wait. The result is true on the first ready reply and false
 * once the attempts run out.
 */
using System;
using System.Threading;
using QualaZo.Tools.Cuistot.Application.Sharp.Requests;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Handlers.Hardware;

public class WaitForHalReadyHandler : RequestHandler<WaitForHalReadyRequest, bool>
{
    private readonly ILog m_log = null;
    private readonly IHalClientFactory m_clientFactory = null;

    public WaitForHalReadyHandler(ILogger logger, IHalClientFactory clientFactory)
    {
        m_clientFactory = clientFactory;
        m_log = logger.GetLog(nameof(WaitForHalReadyHandler));
    }

    protected override bool Handle(WaitForHalReadyRequest request)
    {
        using (var client = m_clientFactory.Create())
        {
            // Timeout counts attempts. Zero or a negative value skips the loop and returns false
            // at once, while a value of 5 with the HAL never ready takes about five seconds.
            for (int i = 0; i < request.Timeout; ++i)
            {
                var attemptStart = Environment.TickCount;
                try
                {
                    client.Connect(1000);
                    m_log.Trace($"({i}/{request.Timeout}) Waiting for HAL to be ready...");

                    var halServiceVersion = client.GetHalServiceVersion();
                    // A null or empty version means the service is reachable but not ready yet, so
                    // the loop keeps polling.
                    if (!string.IsNullOrEmpty(halServiceVersion))
                    {
                        m_log.Trace($"({i}/{request.Timeout}) ... and HAL is ready.");
                        return true;
                    }

                    m_log.Trace($"({i}/{request.Timeout}) ... and HAL is still not ready.");
                }
                catch (Exception)
                {
                    // Just  swallow exception because we only test here if the HAL is ready to operate.
                }

                // One attempt a second: a connect that already waited its second does not wait again.
                Thread.Sleep(Math.Max(0, 1000 - (Environment.TickCount - attemptStart)));
            }
        }

        return false;
    }
}
