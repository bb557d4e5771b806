/*
 * Runs the Windows icacls tool to change the access rights or integrity level of one file or
 * folder. ExecuteAsync first resolves every input vector against the execution context and makes a
 * relative path absolute under the runner root. It then checks through the mediator that the path
 * exists as a file or a directory. Next it maps the chosen Command to an icacls switch and joins
 * the optional parts into one argument string. Finally it asks the mediator to run the process,
 * and any failure, including a non-zero exit code, surfaces as an InstructionRuntimeException.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Requests.Process;
using QualaZo.Tools.Cuistot.Application.Windows.Enumerations;
using MediatR;
using System;
using System.IO;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous
{
    public class ICACLS : BaseInstruction
    {
        /// <summary>
        /// Mediator used for the file and directory existence checks and for launching icacls.
        /// </summary>
        private readonly IMediator m_mediator;

        [VectorSpec("The command to use.", nameof(Command))]
        public IVariableVector<Command> Command { get; }

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The path of the file or folder to change permissions.", nameof(Path))]
        public IVariableVector<string> Path { get; }

        /// <summary>
        /// An empty value adds nothing to the command line; otherwise it follows the command switch
        /// after a space, and Permissions is glued to it with a colon.
        /// </summary>
        [VectorSpec("The user to which the changes will be applied on the file or folder.", true, "", false, nameof(User))]
        public IVariableVector<string> User { get; }

        /// <summary>
        /// Written straight after the user as ":value", for example user "Users" with "(OI)(CI)F"
        /// gives "Users:(OI)(CI)F"; if this is empty, no colon is written.
        /// </summary>
        [VectorSpec("The permissions which will be applied on the file or folder.", true, "", false, nameof(Permissions))]
        public IVariableVector<string> Permissions { get; }

        /// <summary>
        /// Read only when Command is Setintegritylevel; every other command ignores it.
        /// </summary>
        [VectorSpec("The setintegritylevel command options.", true, "", false, nameof(IntegrityLevelOptions))]
        public IVariableVector<string> IntegrityLevelOptions { get; }

        /// <summary>
        /// Read only when Command is Setintegritylevel; see ExecuteAsync for how it is spaced
        /// against IntegrityLevelOptions.
        /// </summary>
        [VectorSpec("The setintegritylevel command integrity level.", true, "", false, nameof(IntegrityLevel))]
        public IVariableVector<string> IntegrityLevel { get; }

        /// <summary>
        /// When true, " /T" is appended at the very end of the argument string.
        /// </summary>
        [VectorSpec("Whether or not to traverse all subfolders to match files/directories, and apply permissions changes to all of them.", nameof(Traverse))]
        public IVariableVector<bool> Traverse { get; }

        public ICACLS(int entityId,
                                string description,
                                IVariableVector<string> path,
                                IVariableVector<Command> command,
                                IVariableVector<string> user,
                                IVariableVector<string> permissions,
                                IVariableVector<string> integrityLevelOptions,
                                IVariableVector<string> integrityLevel,
                                IVariableVector<bool> traverse,
                                IMediator mediator) : base (entityId, description)
        {
            Path = path;
            Command = command;
            User = user;
            Permissions = permissions;
            IntegrityLevelOptions = integrityLevelOptions;
            IntegrityLevel = integrityLevel;
            Traverse = traverse;
            m_mediator = mediator;
        }

        /// <summary>
        /// No pre-run check is done; all validation happens in ExecuteAsync.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // Every vector is resolved against the current context on each run, so the same
            // instruction can act on different values in different runs.
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            Command command = await Command.GetValueAsync(executionContext).ConfigureAwait(false);
            string user = await User.GetValueAsync(executionContext).ConfigureAwait(false);
            string permissions = await Permissions.GetValueAsync(executionContext).ConfigureAwait(false);
            string integrityLevelOptions = await IntegrityLevelOptions.GetValueAsync(executionContext).ConfigureAwait(false);
            string integrityLevel = await IntegrityLevel.GetValueAsync(executionContext).ConfigureAwait(false);
            bool traverse = await Traverse.GetValueAsync(executionContext).ConfigureAwait(false);

            // A relative path is resolved under the runner root path, so "logs\a.txt" becomes
            // "<runner root>\logs\a.txt".
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);

                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            // The path must exist either as a file or as a directory. This check is outside the
            // try block, so its exception reaches the caller unwrapped.
            if (!await m_mediator.Send(new FileExistsRequest() { Path = path }).ConfigureAwait(false) &&
                !await m_mediator.Send(new DirectoryExistsRequest() { Path = path }).ConfigureAwait(false))
            {
                executionContext.Warning($"Path '{path}' of the file or folder to read does not exist.");

                throw new InstructionRuntimeException("Path does not exist.");
            }

            // Everything from here on is caught below and rethrown wrapped in an
            // InstructionRuntimeException, including the exit-code exception thrown inside the
            // block.
            try
            {
                executionContext.Trace($"Change permission of file or folder: '{path}'.");

                // The path is always first and quoted, and its trailing space separates it from
                // the command switch.
                string pathOption = $"\"{path}\" ";
                string commandOption = "";
                string userOption = !string.IsNullOrEmpty(user) ? $" {user}" : "";
                string permissionsOption = !string.IsNullOrEmpty(permissions) ? $":{permissions}" : "";
                string integrityLevelOptionsOption = "";
                string integrityLevelOption = "";
                string traverseOption = traverse ? " /T" : "";

                // Each Command value maps to exactly one icacls switch. The default case leaves
                // commandOption empty, so only the path and the optional parts are passed.
                switch (command)
                {
                    case Enumerations.Command.GrantRightsAdd:
                        commandOption = "/grant";
                        break;

                    case Enumerations.Command.GrantRightsReplace:
                        commandOption = "/grant:r";
                        break;

                    case Enumerations.Command.Deny:
                        commandOption = "/deny";
                        break;

                    case Enumerations.Command.RemoveGrantedRights:
                        commandOption = "/remove:g";
                        break;

                    case Enumerations.Command.RemoveDeniedRights:
                        commandOption = "/remove:d";
                        break;

                    case Enumerations.Command.EnableInheritance:
                        commandOption = "/inheritance:e";
                        break;

                    case Enumerations.Command.DisableInheritance:
                        commandOption = "/inheritance:d";
                        break;

                    case Enumerations.Command.RemoveAllInheritedAces:
                        commandOption = "/inheritance:r";
                        break;

                    case Enumerations.Command.Setintegritylevel:
                        commandOption = "/setintegritylevel";
                        integrityLevelOptionsOption = !string.IsNullOrEmpty(integrityLevelOptions) ? $" {integrityLevelOptions}" : "";
                        // With no options, the level gets a leading space: "H" gives
                        // "/setintegritylevel H". With options "(OI)(CI)", the options carry the
                        // space and the level is glued to them, giving "/setintegritylevel
                        // (OI)(CI)H".
                        integrityLevelOption = string.IsNullOrEmpty(integrityLevelOptionsOption) ? $" {integrityLevel}" : $"{integrityLevel}";
                        break;

                    default:
                        break;
                }

                // Example: path C:\data, GrantRightsAdd, user "Users", permissions "F" and
                // traverse true give the arguments "\"C:\data\" /grant Users:F /T".
                ProcessOperationResult processResult = 
                    await m_mediator.Send(new ProcessExecuteRequest()
                    {
                        Program = "icacls",
                        Arguments = $"{pathOption}{commandOption}{userOption}{permissionsOption}{integrityLevelOptionsOption}{integrityLevelOption}{traverseOption}"
                    }).ConfigureAwait(false);

                // Only the exit code decides success; the process output is not inspected here.
                if (processResult.ExitCode != 0)
                {
                    throw new InstructionRuntimeException($"ICACLS execution failure, ExitCode: {processResult.ExitCode}.");
                }
            }
            catch (Exception ex)
            {
                // The outer message is generic; the specific cause, such as the exit code, is kept
                // in the inner exception.
                throw new InstructionRuntimeException($"ICACLS instruction failure.", ex);
            }
        }
    }
}
