/*
 * Callback contract a plate reader service calls on its client. Best plates, keep-alives and tire
 * images arrive one-way, with no reply awaited. IsTireImageNeeded is a request-reply call in which
 * the client answers whether a tire image at a given time is needed.
 */
using System;
using System.ServiceModel;

namespace QualaZo.Common.Objects.PlateReader.Service.Interface
{
	public interface IPlateReaderCallback
	{
        event EventHandler<LicensePlateReaderServiceChangedEventArgs> BestPlateServiceChanged;
        event EventHandler<TireImageEventArgs> NewTireImageReceived;

        event Func<DateTime, bool> IsTireImageNeededDelegate;

        [OperationContract(IsOneWay = true)]
        void OnBestPlateChanged(PlateReaderServiceLicensePlate plate);

        [OperationContract(IsOneWay = true)]
        void KeepAlive();

        [OperationContract(IsOneWay = true)]
        void OnNewTireImageReceived(TireRawImage plate);

        /// <summary>
        /// AsyncPattern pairs this with EndOnNewTireImageReceived, which under that pattern carries
        /// no OperationContract of its own.
        /// </summary>
        [OperationContract(IsOneWay = true, AsyncPattern = true)]
        IAsyncResult BeginOnNewTireImageReceived(TireRawImage plate, AsyncCallback callback, Object asyncState);

        void EndOnNewTireImageReceived(IAsyncResult result);


        [OperationContract]
        bool IsTireImageNeeded(DateTime imageTime);
	}
}
