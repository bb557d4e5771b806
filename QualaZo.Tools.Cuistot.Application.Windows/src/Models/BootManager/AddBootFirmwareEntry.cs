/*
 * Adds a firmware boot entry by running bcdedit.exe through process requests sent via the
 * mediator. ExecuteAsync resolves the three vectors and lists the firmware entries. It stops early
 * when an entry with the same description already exists. Otherwise it copies the boot manager
 * entry under the new name and takes the new entry's identifier from the copy output. It then sets
 * the entry's loader path and, when SetFirst is true, moves it to the front of the firmware
 * display order. CheckupAsync does no work.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Process;

using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.BootManager
{
  public class AddBootFirmwareEntry :
   BaseInstruction
  {
    private readonly IMediator m_mediator;

    [VectorSpecAttribute(description: "Path to the bootloader.", "BootLoaderPath")]
    public IVariableVector<string> BootLoaderPath { get; }

    /// <summary>
    /// The constraint pattern declared here allows only ASCII letters, digits and spaces in the
    /// entry name.
    /// </summary>
    [StringVectorConstraintAttribute(@"[A-Za-z0-9 ]+")]
    [VectorSpecAttribute(description: "The name of the BIOS entry.", "EntryName")]
    public IVariableVector<string> EntryName { get; }

    [VectorSpecAttribute(description: "The new entry is first and will boot by default.", defaultValue: "true",
     isOptional: true, valuePlaceholderName: "SetFirst")]
    public IVariableVector<bool> SetFirst { get; }

    public AddBootFirmwareEntry(
      IMediator mediator,
      int entityId,
      string description,
      IVariableVector<string> entryName,
      IVariableVector<string> bootLoaderPath,
      IVariableVector<bool> setFirst)
      : base(entityId, description)
    {
      m_mediator = mediator;
      EntryName = entryName;
      BootLoaderPath = bootLoaderPath;
      SetFirst = setFirst;
    }

    public override Task CheckupAsync(IInstructionExecutionContext executionContext)
    {
      return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
    {
      var bootLoaderPath = await BootLoaderPath.GetValueAsync(executionContext).ConfigureAwait(false);
      var entryName = await EntryName.GetValueAsync(executionContext).ConfigureAwait(false);
      var setFirst = await SetFirst.GetValueAsync(executionContext).ConfigureAwait(false);

      // This lists the current firmware entries so the name can be checked before anything is
      // created.
      var processResultOld = await m_mediator.Send(
          new ProcessExecuteRequest
          {
            Program = "bcdedit.exe",
            Arguments = $"/enum firmware"
          })
        .ConfigureAwait(false);

      // Multiline makes $ match before each newline, and \r? allows CRLF line ends. For example, a
      // line "description      Lab Boot\r" matches the entry name "Lab Boot", while "description
      // Lab Boot 2" does not.
      var regex = new Regex($@"description[ ]+{entryName}[ ]*\r?$", RegexOptions.Multiline);
      if (regex.IsMatch(processResultOld.StdOut))
      {
        executionContext.Information($"The entry '{entryName}' already exists. Will append path.");
        // The method returns without changing the existing entry, so its path and display order
        // stay as they are.
        return;
      }

      // Create
      var processResult = await m_mediator.Send(
          new ProcessExecuteRequest
          {
            Program = "bcdedit.exe",
            Arguments = $"/copy {{bootmgr}} /d \"{entryName?.Replace("\"", string.Empty)}\""
          })
        .ConfigureAwait(false);

      // Retrieve the Id and Set the appropriate path.
      var rxBootUniqueId = new Regex(@"[{][A-Za-z0-9-]+[}]");
      // The first brace-delimited token in the copy output is taken as the new entry's identifier;
      // for example, output containing "{1a2b-3c4d}" yields "{1a2b-3c4d}". Double quotes were
      // removed from the name so it stays inside its quoted /d argument. The doubled braces in the
      // interpolated strings produce the literal {bootmgr} and {fwbootmgr}.
      var bootUniqueIdMatch = rxBootUniqueId.Match(processResult.StdOut);
      if (!bootUniqueIdMatch.Success)
      {
        // When no identifier is found, neither the path nor the display order is set.
        throw new InstructionRuntimeException($"Cannot create the firmware entry '{entryName}'. Could not find its Unique Id.");
      }

      // Set path.
      await m_mediator.Send(new ProcessExecuteRequest
      {
        Program = "bcdedit.exe",
        Arguments = $"/set {bootUniqueIdMatch.Value} path \"{bootLoaderPath?.Replace("\"", string.Empty)}\""
      }).ConfigureAwait(false);

      // The firmware display order changes only in this branch, and /addfirst puts the new
      // identifier at its head.
      if (setFirst)
      {
        // Set first.
        await m_mediator.Send(new ProcessExecuteRequest
        {
          Program = "bcdedit.exe",
          Arguments = $"/set {{fwbootmgr}} displayorder {bootUniqueIdMatch.Value} /addfirst"
        }).ConfigureAwait(false);
      }
    }
  }
}
