/*
 * Asks devcon, through mediator requests, to rescan the computer's devices for the platform chosen
 * by OsBitsPlatform. It prepares the tool first and awaits each request in turn. CheckupAsync does
 * nothing, and unlike the other device instructions no reboot or shutdown flag is ever raised
 * here.
 */
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Device;

using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Device
{
  public class DeviceRescan :
    BaseInstruction
  {
    private readonly IMediator m_mediator;

    [VectorSpecAttribute(description: "Use the x64 of the x86 version of Device Control tools (devcon).",
      valuePlaceholderName: "OsBitsPlatform")]
    public IVariableVector<OsBitsPlatform> OsBitsPlatform { get; }

    public DeviceRescan(
      int entityId,
      string description,
      IVariableVector<OsBitsPlatform> osBitsPlatform,
      IMediator mediator)
      : base(entityId, description)
    {
      m_mediator = mediator;
      OsBitsPlatform = osBitsPlatform;
    }

    public override Task CheckupAsync(IInstructionExecutionContext executionContext)
    {
      return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
    {
      // The platform is resolved once and the same value is passed to both requests, so
      // preparation and rescan target the same tool build.
      var osBits = await OsBitsPlatform.GetValueAsync(executionContext).ConfigureAwait(false);

      // Install Devcon.
      await m_mediator.Send(new DevConPrepareRequest { OsBitsPlatform = osBits }).ConfigureAwait(false);

      // Rescan Computer.
      await m_mediator.Send(new DevConRescanRequest { OsBitsPlatform = osBits }).ConfigureAwait(false);
    }
  }
}
