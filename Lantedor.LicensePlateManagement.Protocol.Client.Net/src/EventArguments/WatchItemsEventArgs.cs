using System;
using Lantedor.LicensePlateManagement.Protocol.Common.Models.CurrentVersion;
using Lantedor.LicensePlateManagement.Protocol.Common.Runtime;

namespace Lantedor.LicensePlateManagement.Protocol.Client.Net.EventArguments
{
    public class WatchItemsEventArgs : EventArgs
    {
        public LpmServer SourceLpmServer { get; }

        public WatchItemsInfo WatchItemsInfo { get; }

        public WatchItemsEventArgs(LpmServer sourceLpmServer, WatchItemsInfo watchItemsInfo)
        {
            Guard.CheckForNullArgument(watchItemsInfo, nameof(watchItemsInfo));
            SourceLpmServer = sourceLpmServer;
            WatchItemsInfo = watchItemsInfo;
        }
    }
}
