/*
 * Builds the results callers receive after a connection attempt. A failed result is never
 * connected, while a result built from a register result is connected only when its state is
 * Succeeded, and only then keeps the connected server URI, which callers read through
 * TryGetConnectedServerUri.
 */
using System;
using System.Runtime.InteropServices;
using Lantedor.LicensePlateManagement.Protocol.Client.Net;
using Microsoft.Rest;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("9F98E87F-5261-431D-82A6-59154041F634")]
    public class ConnectionResultFactory
    {
        internal static IConnectionResult CreateFailedConnectionResult()
        {
            return new ConnectionResult();
        }

        internal static IConnectionResult CreateConnectionResult(RegisterResult registerResult)
        {
            return new ConnectionResult(registerResult);
        }

        private class ConnectionResult : IConnectionResult
        {
            private readonly Uri m_connectedServerUri;

            public bool Connected { get; }

            internal ConnectionResult(RegisterResult registerResult)
            {
                Connected = registerResult.RegisterState == RegisterState.Succeeded;

                // Any register state other than Succeeded leaves the URI field null.
                if (Connected)
                {
                    m_connectedServerUri = registerResult.ConnectedServerUri;
                }
            }

            internal ConnectionResult()
            {
                Connected = false;
            }

            public bool TryGetConnectedServerUri(out Uri uri)
            {
                // The out value is always assigned, and is null when not connected; the return
                // value tells callers whether to use it.
                uri = m_connectedServerUri;

                return Connected;
            }
        }
    }
}
