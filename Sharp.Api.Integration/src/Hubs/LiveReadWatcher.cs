/*
 * Broadcasts every new best plate as a JSON string to all LiveReadHub clients through NewLiveRead.
 * The constructor subscribes to the reader manager's asynchronous best-plate event. For each
 * plate, the handler builds a LiveRead entity, fetches the hub context from ConnectionManager and
 * serializes the entity. ConnectionManager must therefore be assigned before the first plate
 * arrives. The disposing path of Dispose(bool) detaches the handler.
 */
using System;
using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Geometry;
using Lantedor.LicensePlateManagement.Sharp.Common.Utilities.Xml;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Infrastructure;
using Newtonsoft.Json;
using CustomField = QualaZo.LPR.Interface.CustomField;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Integration.Hubs
{
    public class LiveReadWatcher : ILiveReadWatcher
    {
        #region Field

        readonly IPlateReaderManager m_plateReaderManager;
        bool m_disposed;

        #endregion

        public LiveReadWatcher(IPlateReaderManager plateReaderManager)
        {
            m_plateReaderManager = plateReaderManager;
            m_plateReaderManager.AsyncBestPlateChanged += OnBestPlateChanged;
        }

        /// <summary>
        /// This is assigned from outside and read again on every event rather than captured once.
        /// </summary>
        public IConnectionManager ConnectionManager { get; set; }

        protected void Dispose(bool disposing)
        {
            if (m_disposed)
            {
                return;
            }

            if (disposing)
            {
                if (m_plateReaderManager != null)
                {
                    m_plateReaderManager.AsyncBestPlateChanged -= OnBestPlateChanged;
                }

            }

            m_disposed = true;
        }

        ~LiveReadWatcher()
        {
            Dispose(false);
        }

        private void OnBestPlateChanged(ILicensePlate bestPlate)
        {
            var liveRead = CreateLiveRead(bestPlate);

            var context = ConnectionManager.GetHubContext<LiveReadHub>();
            // Clients receive JSON text rather than an object serialized by SignalR. NewLiveRead
            // is resolved dynamically when it is called.
            context.Clients.All.NewLiveRead(JsonConvert.SerializeObject(liveRead));

        }

        #region helpers
        /// <summary>
        /// Analytics is the custom-field dictionary converted to XML, with an empty dictionary
        /// substituted when it is null. State is the "State Name" field upper-cased, so "Quebec"
        /// becomes "QUEBEC". SerialNumber is always empty, and the timestamp goes through
        /// ToUniversalTime, which treats an Unspecified kind as local time.
        /// </summary>
        private static LiveRead CreateLiveRead(ILicensePlate plate)
        {
            return new LiveRead
            {
                Analytics = (plate.CustomFieldsDictionary ?? new System.Collections.Generic.Dictionary<string, CustomField>()).ConvertDictionaryToXml(),
                ContextImage = plate.ContextImage.Data,
                DeviceInfo = new DeviceInfo
                {
                    Name = plate.LprCameraName,
                    SerialNumber = string.Empty
                },
                Latitude = plate.LatitudeY,
                Longitude = plate.LongitudeX,
                LprImage = plate.LprSubImage.Data,
                PlateNumber = plate.LprRead,
                State = plate.CustomFieldsDictionary["State Name"].Value.ToUpper(),
                TimestampUtc = plate.TimeStamp.ToUniversalTime()
            };
        }
        #endregion
    }
}
