/*
 * Allows ICMPv6 type 128 (echo request) on the firewall rule whose display name is 'Ping IPv6', by
 * running Set-NetFirewallRule through PowerShell. The step succeeds only when
 * ExecutePowershellCommand.Run reports exit code 0 and no standard error text. Otherwise the error
 * text is wrapped into ExceptionThrown.
 */
using System;
using Lantedor.Deployer.Enumerations;
using Lantedor.Deployer.Runtime;

// ReSharper disable once CheckNamespace
namespace Lantedor.Deployer.Instructions
{
    internal sealed class UpdateFirewallRulesInstruction : Instruction
    {
        public override string ActionText
        {
            get { return "Updating Firewall rules"; }
        }

        public override InstructionType Type
        {
            get { return InstructionType.UpdateFirewallRules; }
        }
        
        public override bool Execute(ContextState state)
        {
            try
            {
                // Set-NetFirewallRule changes a rule that already exists, so a missing 'Ping IPv6'
                // rule produces error output and the step fails.
                var args = @"-nologo -noprofile -command ""& {Set-NetFirewallRule -DisplayName 'Ping IPv6' -IcmpType 128 -Action Allow}""";
                var output = string.Empty;
                var result = ExecutePowershellCommand.Run(args, out output);
                if (!result)
                {
                    ExceptionThrown = new Exception("Failed to run PowerShell script to enable Firewall rule, output: " + output);
                }
                return result;
            }
            catch (Exception ex)
            {
                // An exception thrown after a recorded failure keeps the earlier message and
                // becomes its inner exception.
                if (ExceptionThrown == null)
                {
                    ExceptionThrown = ex;
                }
                else
                {
                    ExceptionThrown = new Exception(ExceptionThrown.Message, ex);
                }
            }

            return false;
        }
    }
}
