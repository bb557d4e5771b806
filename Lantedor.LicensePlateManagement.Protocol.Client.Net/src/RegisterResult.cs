/*
 * Immutable outcome of a registration: the resulting state and the server Uri connected to, which
 * is null when none is given.
 */
using System;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    internal class RegisterResult
    {
        public RegisterState RegisterState { get; }
        public Uri ConnectedServerUri { get; }

        public RegisterResult(RegisterState state, Uri connectedServerUri = null)
        {
            RegisterState = state;
            ConnectedServerUri = connectedServerUri;
        }
    }
}
