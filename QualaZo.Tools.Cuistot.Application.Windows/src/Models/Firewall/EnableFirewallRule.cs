/*
 * Sets the enabled state of a named Windows Advanced Firewall rule by running netsh through a
 * mediator process request. ExecuteAsync resolves the name and flag and builds a "set rule … new
 * enable=yes|no" command. It treats any nonzero exit code as failure. Every exception from that
 * block, including the one it throws itself, is wrapped in an InstructionRuntimeException.
 * CheckupAsync does no work.
 */
using System;
using System.Threading.Tasks;

using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.Process;

using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Firewall
{
  [InstructionSpec("EnableFirewallRule", "This Instruction can be used to change the enable field of a Windows Advanced Firewall Rule.")]
  public class EnableFirewallRule :
   BaseInstruction
  {
    /// <summary>
    /// Because this is an absolute path, the program run does not depend on any search path.
    /// </summary>
    private const string NetShell = @"C:\Windows\System32\netsh.exe";
    private readonly IMediator m_mediator;

    /// <summary>
    /// Enabled is declared optional with a default of True, so a script that gives only a rule name
    /// asks for the rule to be enabled.
    /// </summary>
    [VectorSpecAttribute(
      description: "Indicates if the rule is to be enabled or disabled.",
      defaultValue: "True",
      isOptional: true,
      valuePlaceholderName: "Enabled")]
    public IVariableVector<bool> Enabled { get; }

    [VectorSpecAttribute(description: "The name of the firewall rule.", valuePlaceholderName: "Name")]
    public IVariableVector<string> Name { get; }

    public EnableFirewallRule(int entityId, string description, IVariableVector<string> name, IVariableVector<bool> enabled, IMediator mediator)
      : base(entityId, description)
    {
      m_mediator = mediator;
      Name = name;
      Enabled = enabled;
    }

    public override Task CheckupAsync(IInstructionExecutionContext executionContext)
    {
      return Task.CompletedTask;
    }

    public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
    {
      var name = await Name.GetValueAsync(executionContext).ConfigureAwait(false);
      var enabled = await Enabled.GetValueAsync(executionContext).ConfigureAwait(false);

      try
      {
        executionContext.Trace($"Windows Advanced Firewall rule '{name}' will be changed.");

        // Double quotes are removed from the name so it stays inside the quoted name= argument,
        // and the flag becomes yes or no. For example, a rule "Remote Desktop" with false gives:
        // advfirewall firewall set rule name="Remote Desktop" new enable=no.
        var result = await m_mediator
          .Send(new ProcessExecuteRequest
          {
            Program = NetShell,
            Arguments = $"advfirewall firewall set rule name=\"{name?.Replace("\"", string.Empty)}\" new enable={(enabled ? "yes" : "no")}"
          })
          .ConfigureAwait(false);

        if (result.ExitCode != 0)
        {
          // This is thrown inside the try, so callers see it only as the inner exception of the
          // InstructionRuntimeException below, carrying the exit code and standard output in its
          // message.
          throw new Exception($"The process exit code is unexpected: ExitCode: '{result.ExitCode} StdOut: {result.StdOut}.");
        }

        executionContext.Trace($"Windows Advanced Firewall rule '{name}' has been changed successfully.");
      }
      catch (Exception exception)
      {
        // The original exception is kept as the inner exception, so the process details or request
        // failure stay available to whoever handles the runtime exception.
        throw new InstructionRuntimeException("Could not change firewall rule state.", exception);
      }
    }
  }
}
