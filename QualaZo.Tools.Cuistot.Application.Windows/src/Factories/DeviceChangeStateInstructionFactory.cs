/*
 * Builds a DeviceChangeState instruction from a string-keyed argument map. It checks the arguments
 * against the specifications declared on DeviceChangeState, then reads the platform, device id and
 * enabled vectors by property name. It passes them with the injected mediator to the constructor.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Device;

using MediatR;

using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
  public class DeviceChangeStateInstructionFactory :
    InstructionFactory
  {
    private readonly IMediator m_mediator;

    public DeviceChangeStateInstructionFactory(IMediator mediator)
    {
      m_mediator = mediator;
    }

    public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
    {
      var vectorSpec = InstructionFactoryHelpers.GetVectorSpecifications<DeviceChangeState>();

      InstructionFactoryHelpers.CheckFactoryArguments<DeviceChangeState>(vectorSpec, arguments);

      // The first type argument sets each vector's element type: the OsBitsPlatform enumeration
      // here, string for the device id and bool for the enabled flag. These match the property
      // types on DeviceChangeState.
      var osBitsPlatform = InstructionFactoryHelpers.GetVariableVector<OsBitsPlatform, DeviceChangeState>(vectorSpec, arguments, nameof(DeviceChangeState.OsBitsPlatform));
      var deviceId = InstructionFactoryHelpers.GetVariableVector<string, DeviceChangeState>(vectorSpec, arguments, nameof(DeviceChangeState.DeviceId));
      var enabled = InstructionFactoryHelpers.GetVariableVector<bool, DeviceChangeState>(vectorSpec, arguments, nameof(DeviceChangeState.Enabled));

      // The constructor takes deviceId, enabled, then osBitsPlatform, with the mediator last.
      var instruction = new DeviceChangeState(id, instructionDisplayName, deviceId, enabled, osBitsPlatform, m_mediator);

      return instruction;
    }
  }
}
