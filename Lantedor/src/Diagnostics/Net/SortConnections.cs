/*
 * Orders connections for sorting: first by local endpoint, then by remote endpoint when both are
 * TCP, then by process id, and finally TCP before any other protocol.
 */
using System.Collections.Generic;

namespace Lantedor.Diagnostics.Net
{
    internal class SortConnections : IComparer<NetworkConnection>
    {
        #region IComparer<NetworkConnection> Members

        public int Compare(NetworkConnection x, NetworkConnection y)
        {
            return CompareConnections(x, y);
        }

        #endregion

        public virtual int CompareConnections(NetworkConnection first, NetworkConnection second)
        {
            var result = Utils.CompareIpEndPoints(first.Local, second.Local);

            if (result != 0)
                return result;
            

            if (first.Protocol == Protocol.Tcp && second.Protocol == Protocol.Tcp)
            {
                result = Utils.CompareIpEndPoints(first.Remote, second.Remote);
                if (result != 0)
                    return result;
            }

            // The raw PID difference gives the sign: PIDs 10 and 4 give 6, so the second
            // connection sorts first.
            result = first.PID - second.PID;
            if (result != 0)
                return result;

            if (first.Protocol == second.Protocol)
                return 0;

            return first.Protocol == Protocol.Tcp ? -1 : 1;
        }
    }
}
