/*
 * Updates a device's driver from an .inf file using devcon requests sent through the mediator.
 * ExecuteAsync resolves the platform, device id and driver path, then prepares the tool for that
 * platform. It turns a relative driver path into one under the runner root and sends the update
 * request. When that request reports that a reboot or shutdown is needed, it raises the context's
 * flag. CheckupAsync performs no checks.
 */
using System.IO;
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
  public class DeviceUpdate :
    BaseInstruction
  {
    private readonly IMediator m_mediator;

    [VectorSpecAttribute(description: "The device ID is the Hardware ID as listed by Windows. " +
      "i.e. 'USB\\ROOT_HUB\\4&4A40B*' or by Instance ID '@USB\\ROOT_HUB\\4&2A40B465&0' ",
      valuePlaceholderName: "DeviceId")]
    public IVariableVector<string> DeviceId { get; }

    /// <summary>
    /// The path can be absolute or relative. A relative value is resolved against the runner root
    /// at execution time, not when the instruction is built.
    /// </summary>
    [VectorSpecAttribute(description: "Path to .inf driver file.", valuePlaceholderName: "DriverPath")]
    public IVariableVector<string> DriverPath { get; }

    [VectorSpecAttribute(description: "Use the x64 of the x86 version of Device Control tools (devcon).",
      valuePlaceholderName: "OsBitsPlatform")]
    public IVariableVector<OsBitsPlatform> OsBitsPlatform { get; }

    public DeviceUpdate(
      int entityId,
      string description,
      IVariableVector<string> deviceId,
      IVariableVector<string> driverPath,
      IVariableVector<OsBitsPlatform> osBitsPlatform,
      IMediator mediator)
      : base(entityId, description)
    {
      m_mediator = mediator;
      DriverPath = driverPath;
      DeviceId = deviceId;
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
      var driverPath = await DriverPath.GetValueAsync(executionContext).ConfigureAwait(false);

      // Install Devcon.
      await m_mediator.Send(new DevConPrepareRequest { OsBitsPlatform = osBits }).ConfigureAwait(false);

      // If path is not rooted, append runner root path.
      if (!Path.IsPathRooted(driverPath))
      {
        // For example, "drivers\net.inf" with a runner root of "D:\runner" becomes
        // "D:\runner\drivers\net.inf". An absolute path such as "C:\drivers\net.inf" skips this
        // branch and is sent as given.
        driverPath = Path.Combine(executionContext.GetRunnerRootPath(), driverPath);
        executionContext.Trace($"The {nameof(DriverPath)} path is relative. "
          + $"Path was appended with runner root path. It is now {driverPath}.");
      }

      // UPDATE
      var rebootOrShutdownRequired = await m_mediator.Send(new DevConUpdateRequest
      {
        OsBitsPlatform = osBits, DeviceId = deviceId, DriverPath = driverPath
      }).ConfigureAwait(false);

      // The update request returns true when a reboot or shutdown is required, and only then is
      // the flag raised on the context.
      if (rebootOrShutdownRequired)
      {
        executionContext.RaiseRebootOrShutdownFlag();
      }
    }
  }
}
