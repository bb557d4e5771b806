/*
 * Creates a read streamer per camera id with its image flags preset, and raises StreamerRegistered
 * when one is registered.
 */
using System;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi
{
    public interface IReadStreamersManager : IDisposable
    {
        IReadStreamer RegisterStreamer(uint cameraId, bool discardImages, bool cropLprImage);       

        //It is easier to call events directly since PlateReaderBase handles all the logic of open, close, etc. 
        event EventHandler StreamerRegistered;
    }
}
