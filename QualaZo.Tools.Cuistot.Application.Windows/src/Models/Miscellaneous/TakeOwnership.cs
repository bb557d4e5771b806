/*
 * Runs the Windows takeown tool to take ownership of a file or folder. ExecuteAsync resolves all
 * inputs, makes a relative path absolute under the runner root, and requires the path to exist as
 * a file or a directory. It then builds the takeown arguments from optional remote credentials,
 * the path and the admin, recursive and confirmation flags. It runs takeown through the mediator,
 * and any failure inside that step, including a non-zero exit code, is rethrown wrapped in an
 * InstructionRuntimeException.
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
    public class TakeOwnership : BaseInstruction
    {
        /// <summary>
        /// Mediator used for the existence checks and for launching takeown.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// An empty value leaves out the /s switch, and the same holds for UserName with /u and
        /// Password with /p.
        /// </summary>
        [VectorSpec("The name of the computer.", true, "", false, nameof(ComputerName))]
        public IVariableVector<string> ComputerName { get; }

        [VectorSpec("The name of the user.", true, "", false, nameof(UserName))]
        public IVariableVector<string> UserName { get; }

        [VectorSpec("The password of the user account.", true, "", false, nameof(Password))]
        public IVariableVector<string> Password { get; }

        [StringVectorConstraint(0, 255)]
        [VectorSpec("The path of the file to take ownership of.", nameof(Path))]
        public IVariableVector<string> Path { get; }

        /// <summary>
        /// True adds " /a" to the arguments; false adds nothing.
        /// </summary>
        [VectorSpec("Give ownership to the Administrators group instead of the current user if true", true, "false", false, nameof(AdminOwnership))]
        public IVariableVector<bool> AdminOwnership { get; }

        /// <summary>
        /// True adds " /r". It is also the only case in which Confirmation has any effect.
        /// </summary>
        [VectorSpec("Perform a recursive operation on all files in the specified directory and subdirectories if true.", true, "false", false, nameof(Recursive))]
        public IVariableVector<bool> Recursive { get; }

        /// <summary>
        /// Ignored unless Recursive is true. TakeOwnership maps to "/d y", Skip to "/d n", and
        /// NoConfirm adds no /d switch.
        /// </summary>
        [VectorSpec("Suppress the confirmation prompt that is displayed when the current user does not have the List Folder permission on a specified directory," +
            "and instead use a default value. NoConfirm is the default and will ask will ask a confirmation promp. TakeOwnership will take ownership of the directory" +
            "and Skip will skip the directory.", true, "NoConfirm", false, nameof(Confirmation))]
        public IVariableVector<ConfirmEnum> Confirmation { get; }

        public TakeOwnership(int entityId,
                                       string description,
                                       IVariableVector<string> computerName,
                                       IVariableVector<string> userName,
                                       IVariableVector<string> password,
                                       IVariableVector<string> path,
                                       IVariableVector<bool> adminOwnership,
                                       IVariableVector<bool> recursive,
                                       IVariableVector<ConfirmEnum> confirmation,
                                       IMediator mediator) : base(entityId, description)
        {
            m_mediator = mediator;
            ComputerName = computerName;
            UserName = userName;
            Password = password;
            Path = path;
            AdminOwnership = adminOwnership;
            Recursive = recursive;
            Confirmation = confirmation;
        }

        /// <summary>
        /// No pre-run check is done; path existence is checked in ExecuteAsync.
        /// </summary>
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string computerName = await ComputerName.GetValueAsync(executionContext).ConfigureAwait(false);
            string userName = await UserName.GetValueAsync(executionContext).ConfigureAwait(false);
            string password = await Password.GetValueAsync(executionContext).ConfigureAwait(false);
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            bool adminOwnership = await AdminOwnership.GetValueAsync(executionContext).ConfigureAwait(false);
            bool recursive = await Recursive.GetValueAsync(executionContext).ConfigureAwait(false);
            ConfirmEnum confirmation = await Confirmation.GetValueAsync(executionContext).ConfigureAwait(false);

            // A relative path is combined with the runner root path, the same way ICACLS does it.
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);

                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            // This check is outside the try block, so the "Path does not exist." exception reaches
            // the caller unwrapped.
            if (!await m_mediator.Send(new FileExistsRequest() { Path = path }).ConfigureAwait(false) &&
                !await m_mediator.Send(new DirectoryExistsRequest() { Path = path }).ConfigureAwait(false))
            {
                executionContext.Warning($"Path '{path}' of the file or folder to read does not exist.");

                throw new InstructionRuntimeException("Path does not exist.");
            }

            // Exceptions raised from here on, including the exit-code one, are caught and
            // rewrapped with the generic TakeOwnership message.
            try
            {
                executionContext.Trace($"Take ownership of file: '{path}'.");
                // Any double quote inside the value is written as \" so that the quoted argument
                // stays intact, for example a"b becomes /s "a\"b". Each of these options ends with
                // a space ahead of the next switch.
                string computerNameOption = !string.IsNullOrEmpty(computerName) ? $"/s \"{computerName.Replace("\"", "\\\"")}\" " : "";
                string userNameOption = !string.IsNullOrEmpty(userName) ? $"/u \"{userName.Replace("\"", "\\\"")}\" " : "";
                string passwordOption = !string.IsNullOrEmpty(password) ? $"/p \"{password.Replace("\"", "\\\"")}\" " : "";
                // /f is always written, with the path wrapped in double quotes, and it is the
                // first part without a trailing space because every later part starts with one.
                string pathOption = $"/f \"{path}\"";
                string adminOwnershipOption = adminOwnership ? " /a" : "";
                string recursiveOption = recursive ? " /r" : "";
                string confirmationOption;

                // The /d answer is only emitted together with /r; a non-recursive call never gets
                // one, whatever Confirmation holds.
                if (recursive && confirmation == ConfirmEnum.TakeOwnership)
                {
                    confirmationOption = " /d y";
                }
                else if (recursive && confirmation == ConfirmEnum.Skip)
                {
                    confirmationOption = " /d n";
                }
                else
                {
                    confirmationOption = "";
                }

                // Example: path C:\data, adminOwnership true, recursive true and Skip, with no
                // credentials, give the arguments "/f \"C:\data\" /a /r /d n".
                ProcessOperationResult processResult =
                    await m_mediator.Send(new ProcessExecuteRequest()
                    {
                        Program = "takeown",
                        Arguments = $"{computerNameOption}{userNameOption}{passwordOption}{pathOption}{adminOwnershipOption}{recursiveOption}{confirmationOption}"
                    }).ConfigureAwait(false);

                // Success is decided only by a zero exit code; the process output is not
                // inspected.
                if (processResult.ExitCode != 0)
                {
                    throw new InstructionRuntimeException($"TAKEOWN execution failure, ExitCode: {processResult.ExitCode}.");
                }
            }
            catch (Exception ex)
            {
                // The specific cause, such as the exit code, stays available as the inner
                // exception.
                throw new InstructionRuntimeException($"TakeOwnership failure.", ex);
            }
        }
    }
}
