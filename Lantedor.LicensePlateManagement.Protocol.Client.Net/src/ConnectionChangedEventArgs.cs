/*
 * Event data carrying the IConnectionResult of a connection change; the result is set once at
 * construction and exposed read-only through ConnectionResult.
 */
using System;

using Lantedor.LicensePlateManagement.Protocol.Client.Net.Versioning;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net
{
    public class ConnectionChangedEventArgs : EventArgs
    {
        public IConnectionResult ConnectionResult { get; }

        public ConnectionChangedEventArgs(IConnectionResult connectionResult)
        {
            ConnectionResult = connectionResult;
        }
    }
}
