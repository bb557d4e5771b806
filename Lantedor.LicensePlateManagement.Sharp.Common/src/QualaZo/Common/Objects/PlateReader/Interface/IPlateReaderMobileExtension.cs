/*
 * Mobile variant of IPlateReaderExtension that lists the current PlateReaderClient entries on
 * demand and raises events as clients are added or removed.
 */
using System;
using System.Collections.Generic;
using QualaZo.Common.Objects.PlateReader.Service.Interface;

namespace QualaZo.Common.Objects.PlateReader.Interface
{
    public interface IPlateReaderMobileExtension : IPlateReaderExtension, IDisposable
    {
        /// <summary>
        /// Returns the current clients
        /// </summary>
        List<PlateReaderClient> GetClients();

        event EventHandler<ClientAddedEventArgs> ClientAdded;

		event EventHandler<ClientRemovedEventArgs> ClientRemoved;
	}
}
