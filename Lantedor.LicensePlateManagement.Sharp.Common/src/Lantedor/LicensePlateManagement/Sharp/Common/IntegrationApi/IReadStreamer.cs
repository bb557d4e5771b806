/*
 * One read stream: WriteAsync sends a boundary header and plate bytes and reports success as
 * Task<bool>, and its flags control image handling.
 */
using System;
using System.Threading.Tasks;
using Lantedor.LicensePlateManagement.Sharp.Common.Objects.Database.Interface;

namespace Lantedor.LicensePlateManagement.Sharp.Common.IntegrationApi
{
    public interface IReadStreamer : IDisposable
    {
        bool DiscardImages { get; set; }
        bool CropLprImage { get; set; }
        Task<bool> WriteAsync(byte[] boundaryHeaderBytes, byte[] plateBytes);
    }
}
