/*
 * Instruction that runs an external program and validates its exit code against an optional list.
 * CheckupAsync resolves the allowed exit codes and rejects entries that are not integers.
 * ExecuteAsync resolves program, arguments, working directory and exit codes, and places a
 * relative program path under the runner root. It confirms the file exists through a
 * FileExistsRequest, then sends a ProcessExecuteRequest and checks the returned exit code. Both
 * paths split the exit-code list on commas and semicolons in the same way.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Requests.Process;
using MediatR;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Process
{
    public class ExecuteProcess: BaseInstruction
    {
        private readonly IMediator m_mediator;

        [VectorSpec("The arguments to inject into the process to execute", true, "", false, nameof(Arguments))]
        public IVariableVector<string> Arguments { get; }

        [VectorSpec("These are the allowed exit codes. If the exit code of the process does not match one of these, it will fail and throw.", true, "", false, nameof(ExitCodes))]
        public IVariableVector<string> ExitCodes { get; }

        [VectorSpec("The path of the executable to run.", nameof(Program))]
        public IVariableVector<string> Program { get; }

        [VectorSpec("The working directory in which the process will be executed", true, "", false, nameof(WorkingDirectory))]
        public IVariableVector<string> WorkingDirectory { get; }

        public ExecuteProcess(int entityId, string description, IVariableVector<string> program, IVariableVector<string> arguments, IVariableVector<string> workingDirectory, IVariableVector<string> exitCodes, IMediator mediator)
            : base(entityId, description)
        {
            m_mediator = mediator;
            Program = program;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
            ExitCodes = exitCodes;
        }

        /// <summary>
        /// Validating here lets a malformed list fail before anything runs. IsSuccessCode parses
        /// with int.Parse and has no guard of its own, so it relies on the list being numeric.
        /// </summary>
        public override async Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedExitCodes = await ExitCodes.GetValueAsync(executionContext).ConfigureAwait(false);
            CheckExitCodes(resolvedExitCodes);
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var resolvedProgram = await Program.GetValueAsync(executionContext).ConfigureAwait(false);
            var resolvedArguments = await Arguments.GetValueAsync(executionContext).ConfigureAwait(false);
            var resolvedWorkingDirectory = await WorkingDirectory.GetValueAsync(executionContext).ConfigureAwait(false);
            var resolvedExitCodes = await ExitCodes.GetValueAsync(executionContext).ConfigureAwait(false);

            // A relative path such as tools\setup.exe becomes that path under the runner root
            // path; a rooted path such as C:\tools\setup.exe is used unchanged.
            if (!System.IO.Path.IsPathRooted(resolvedProgram))
                resolvedProgram = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), resolvedProgram);

            var programExistsRequest = new FileExistsRequest
            {
                Path = resolvedProgram
            };

            var resolvedProgramExists = await m_mediator.Send(programExistsRequest).ConfigureAwait(false);
            // A missing file is logged as a warning and then raised as an
            // InstructionRuntimeException, before any process request is sent.
            if (!resolvedProgramExists)
            {
                executionContext.Warning($"Program '{resolvedProgram}' file does not exist.");
                throw new InstructionRuntimeException("Program path could not be resolved or does not exist.");
            }

            var processRequest = new ProcessExecuteRequest
            {
                Program = resolvedProgram,
                Arguments = resolvedArguments,
                WorkingFolder = resolvedWorkingDirectory
            };

            var processResult = await m_mediator.Send(processRequest).ConfigureAwait(false);
            // When the allowed list is empty or whitespace, every exit code counts as success,
            // non-zero ones included.
            if (!IsSuccessCode(processResult.ExitCode, resolvedExitCodes))
            {
                throw new InstructionRuntimeException($"The process exit code '{processResult.ExitCode}' is not of allowed exit codes '{resolvedExitCodes}'.");
            }
        }

        /// <summary>
        /// Commas and semicolons are interchangeable and empty entries are dropped, so "0,,3010;"
        /// yields 0 and 3010. int.TryParse allows leading and trailing whitespace, so "0, 3010"
        /// passes too. A null or whitespace list returns without any check.
        /// </summary>
        private void CheckExitCodes(string allowedExitCodes)
        {
            if (string.IsNullOrWhiteSpace(allowedExitCodes))
                return;

            var splitExitCodes = allowedExitCodes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var exitCode in splitExitCodes)
            {
                if (!int.TryParse(exitCode, out var _)) 
                    throw new InstructionRuntimeException($"The exit code '{exitCode}' is not convertible to an int type.");
            }
        }

        /// <summary>
        /// For example, exit code 3010 with "0;3010" returns true, while with "0" it returns false
        /// and ExecuteAsync throws. Entries are compared as parsed integers, so "00" matches exit
        /// code 0.
        /// </summary>
        private bool IsSuccessCode(int exitCode, string allowedExitCodes)
        {
            if (string.IsNullOrWhiteSpace(allowedExitCodes))
                return true;

            var splitExitCodes = allowedExitCodes.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            return splitExitCodes.Any(e => int.Parse(e) == exitCode);
        }
    }
}
