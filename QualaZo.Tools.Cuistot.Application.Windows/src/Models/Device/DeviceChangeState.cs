/*
 * Enables or disables a device through devcon requests sent via the mediator. ExecuteAsync
 * resolves the platform, device id and target state. It sends a prepare request for that platform
 * before the change request. When the change request reports that a reboot or shutdown is needed,
 * it raises the context's flag. CheckupAsync performs no checks.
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
  public class DeviceChangeState :
    BaseInstruction
  {
    private readonly IMediator m_mediator;

    /// <summary>
    /// Per the description, the value can be a hardware ID pattern with a wildcard or an instance
    /// ID prefixed with "@". The value is passed to the change request unchanged.
    /// </summary>
    [VectorSpecAttribute(description: "The device ID is the Hardware ID as listed by Windows. " +
      "i.e. 'USB\\ROOT_HUB\\4&4A40B*' or by Instance ID '@USB\\ROOT_HUB\\4&2A40B465&0' ",
      valuePlaceholderName: "DeviceId")]
    public IVariableVector<string> DeviceId { get; }

    /// <summary>
    /// The value goes straight into the request's NewState, so true asks for enable and false for
    /// disable.
    /// </summary>
    [VectorSpecAttribute(description: "True: ENABLE; False: DISABLE",
      valuePlaceholderName: "Enabled")]
    public IVariableVector<bool> Enabled { get; }

    [VectorSpecAttribute(description: "Use the x64 of the x86 version of Device Control tools (devcon).",
      valuePlaceholderName: "OsBitsPlatform")]
    public IVariableVector<OsBitsPlatform> OsBitsPlatform { get; }

    public DeviceChangeState(
      int entityId,
      string description,
      IVariableVector<string> deviceId,
      IVariableVector<bool> enabled,
      IVariableVector<OsBitsPlatform> osBitsPlatform,
      IMediator mediator)
      : base(entityId, description)
    {
      m_mediator = mediator;
      DeviceId = deviceId;
      Enabled = enabled;
      OsBitsPlatform = osBitsPlatform;
    }

    public override Task CheckupAsync(IInstructionExecutionContext executionContext)
    {
      return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
    {
      var osBits = await OsBitsPlatform.GetValueAsync(executionContext).ConfigureAwait(false);
      var deviceId = await DeviceId.GetValueAsync(executionContext).ConfigureAwait(false);
      var enabled = await Enabled.GetValueAsync(executionContext).ConfigureAwait(false);

      // Install Devcon.
      await m_mediator.Send(new DevConPrepareRequest { OsBitsPlatform = osBits }).ConfigureAwait(false);

      // The change request returns a bool saying whether a reboot or shutdown is needed. The
      // prepare request above is awaited first, with the same platform value.
      var rebootOrShutdownRequired = await m_mediator.Send(new DevConChangeStateRequest
      {
        OsBitsPlatform = osBits, DeviceId = deviceId, NewState = enabled
      }).ConfigureAwait(false);

      if (rebootOrShutdownRequired)
      {
        // The instruction does not reboot anything itself; it only raises the flag on the
        // execution context.
        executionContext.RaiseRebootOrShutdownFlag();
      }
    }
  }
}
