using QualaZo.Common.Objects.PlateReader.Interface;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.PlateReader.DaldeNia.Entities;
using Lantedor.LicensePlateManagement.Sharp.Common.DaldeNia.Entities;
using System.Collections.Generic;
using System.Linq;
using Lantedor.Sharp.Hal;
using Lantedor.Sharp.Hal.Factory;

namespace Lantedor.LicensePlateManagement.PlateReader.DaldeNia
{
	/// <summary>
	/// Interface to create List of unit
	/// </summary>
	public class UnitFactory : IUnitFactory
	{
		/// <summary>
		/// Gets or sets the object test factory.
		/// </summary>
		public Unit.Factory Factory { set; get; }

		/// <summary>
		/// Gets or sets the file system.
		/// </summary>
		public IFileSystem FileSystem { set; get; }

		/// <summary>
		/// the getter setter of hardware configuration instance
		/// </summary>
		public IHardwareConfiguration HardwareConfiguration { set; get; }

		/// <summary>
		/// Gets or sets the plate reader manager.
		/// </summary>
		public IPlateReaderManager PlateReaderManager { set; get; }

		/// <summary>
		/// This method is used to create the unit from hardware.
		/// </summary>
		/// <returns>
		/// Return Unit.
		/// </returns>
		public IUnit CreateUnitFromPlateReader()
		{
			var unit = Factory(PlateReaderManager, FileSystem);
			unit.CompanyName = "QualaZo";
			unit.ModelName = "QualaZo SharpOS";
			unit.ProductType = PlateReaderManager.PlateReader.VersionInfo.Name;
			unit.IsIts = PlateReaderManager.IsIts();
			
			unit.AddRange(CreateVideoInputs());
			unit.AddRange(CreateInputPins());
			unit.AddRange(CreateOutputPins());

			return unit;
		}

		/// <summary>
		/// This private method is used to create list of input pins.
		/// </summary>
		/// <returns>
		/// Return list of input pins.
		/// </returns>
		private IEnumerable<InputPin> CreateInputPins()
		{
			var inputPins = new List<InputPin>();
			var nbr = 0;

			using var halClient = HalClientFactory.CreateAndConnect();

			var inputs = halClient.GetAuxInputNames();

			inputPins.AddRange(inputs.Select((name) => new InputPin(++nbr, name, PlateReaderManager)));

			return inputPins;
		}

		/// <summary>
		/// This private method is used to create list of output pins.
		/// </summary>
		/// <returns>
		/// Return list of output pins.
		/// </returns>
		private IEnumerable<OutputPin> CreateOutputPins()
		{
			var outputPins = new List<OutputPin>();
			var nbr = 0;
			using var halClient = HalClientFactory.CreateAndConnect();
			var outputs = halClient.GetRelaysNames();

			if (outputs.Length > 0)
			{
				outputPins.AddRange(outputs.Select((name) => new OutputPin(++nbr, name, PlateReaderManager)));
			}

			return outputPins;
		}
	
		/// <summary>
		/// This private method is use to create list of video inputs
		/// </summary>
		/// <returns>
		/// Return list of video inputs.
		/// </returns>
		private IEnumerable<VideoInput> CreateVideoInputs()
		{
			if (PlateReaderManager.PlateReader.CamerasFromName == null)
			{
				return new List<VideoInput>();
			}

			switch (HardwareConfiguration.SharpType)
			{
				case SharpType.QualaZoEVO:
					return CreateVideoInputsEvo(PlateReaderManager);

			}
			return new List<VideoInput>();
		}

	    private List<VideoInput> CreateVideoInputsBase()
	    {
	        var videoInputs = new List<VideoInput>();
	        if (PlateReaderManager.PlateReader.CamerasFromName.ContainsKey(Lantedor.LicensePlateManagement.PlateReader.Configuration.HardwareConfiguration.CameraContextName1))
	        {
	            var camera1Info = PlateReaderManager.PlateReader.CamerasFromName[Lantedor.LicensePlateManagement.PlateReader.Configuration.HardwareConfiguration.CameraContextName1];
	            videoInputs.Add(new VideoInput(1, camera1Info, PlateReaderManager));
	        }
	        if (PlateReaderManager.PlateReader.CamerasFromName.ContainsKey(Lantedor.LicensePlateManagement.PlateReader.Configuration.HardwareConfiguration.CameraLprName1))
	        {
	            var camera2Info = PlateReaderManager.PlateReader.CamerasFromName[Lantedor.LicensePlateManagement.PlateReader.Configuration.HardwareConfiguration.CameraLprName1];
	            videoInputs.Add(new VideoInput(2, camera2Info, PlateReaderManager));
	        }

	        if (!videoInputs.Any())// because something wrong happened, let's just add some default webcam
	        {
	            videoInputs.Add(new VideoInput(1));
	            videoInputs.Add(new VideoInput(2));
	        }
	        return videoInputs;
	    }
	    /// <summary>
	    /// This private method is use to create list of video inputs
	    /// </summary>
	    /// <returns>
	    /// Return list of video inputs.
	    /// </returns>
	    private IEnumerable<VideoInput> CreateVideoInputsEvo(IPlateReaderManager plateReaderManager)
		{
            var videoInputs = CreateVideoInputsBase();

            return videoInputs;
		}
	}
}
