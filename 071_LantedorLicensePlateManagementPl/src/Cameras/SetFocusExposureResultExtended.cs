namespace Lantedor.LicensePlateManagement.PlateReader.Cameras
{
    using QualaZo.Common.Contract.QualaZoEvents;
    using QualaZo.Common.Encoding;
    using QualaZo.Common.Objects.PlateReader.Interface;

    using Lantedor.CameraExposureUtilities;
    using Lantedor.LicensePlateManagement.Contract;
    using Lantedor.LicensePlateManagement.Contract.AutoExposureReflectiveNonReflective;
    using Lantedor.LicensePlateManagement.CrossPlatform;
    using Lantedor.LicensePlateManagement.PlateReader.Configuration;
    using Lantedor.LicensePlateManagement.PlateReader.Semaphores;
    using Lantedor.LicensePlateManagement.PlateReader.Utilities;

    using AutofocusMode = Configuration.AutofocusMode;

    internal struct SetFocusExposureResultExtended
    {
        public double ExposureTime;

        public double Gain;

        public SetFocusExposureResult SetFocusExposureResult;
    }
}
