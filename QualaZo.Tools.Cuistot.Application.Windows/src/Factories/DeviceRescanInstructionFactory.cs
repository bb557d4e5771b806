/*
 * Builds a DeviceRescan instruction from a string-keyed argument map. Its only argument is the
 * OsBitsPlatform vector, which is read by property name after the arguments are checked against
 * DeviceRescan's vector specifications.
 */
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Factories;
using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;
using QualaZo.Tools.Cuistot.Application.Windows.Models.Device;

using MediatR;

using System.Collections.Generic;

namespace QualaZo.Tools.Cuistot.Application.Windows.Factories
{
  public class DeviceRescanInstructionFactory :
    InstructionFactory
  {
    /// <summary>
    /// The factory only passes this to each instruction it creates, which uses it to send its
    /// devcon requests.
    /// </summary>
    private readonly IMediator m_mediator;

    public DeviceRescanInstructionFactory(IMediator mediator)
    {
      m_mediator = mediator;
    }

    public override IInstruction CreateInstruction(int id, string instructionDisplayName, IDictionary<string, string> arguments)
    {
      var vectorSpec = InstructionFactoryHelpers.GetVectorSpecifications<DeviceRescan>();

      InstructionFactoryHelpers.CheckFactoryArguments<DeviceRescan>(vectorSpec, arguments);

      var osBitsPlatform = InstructionFactoryHelpers.GetVariableVector<OsBitsPlatform, DeviceRescan>(vectorSpec, arguments, nameof(DeviceRescan.OsBitsPlatform));

      var instruction = new DeviceRescan(id, instructionDisplayName, osBitsPlatform, m_mediator);

      return instruction;
    }
  }
}
