/*
 * Mounts a partition as a drive letter by running Mount.exe from a fixed Ext2Fsd install folder.
 * CheckupAsync only warns when that folder is missing, while ExecuteAsync throws. ExecuteAsync
 * resolves the drive index, the partition index and the letter, and normalises the letter to the
 * "X:" form. It refuses a letter whose root already exists, then runs Mount.exe through the
 * mediator and fails on a non-zero exit code.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Process;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.Directory;
using QualaZo.Tools.Cuistot.Application.Requests.Process;
using MediatR;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Windows.Models.Miscellaneous
{
    public class MountExt2 : BaseInstruction
    {
        /// <summary>
        /// Fixed install folder, used both for the presence checks and to build the full path of
        /// Mount.exe.
        /// </summary>
        private const string Ext2FsdToolchainPath = @"C:\Program Files\Ext2Fsd";

        /// <summary>
        /// Accepts exactly one uppercase letter, with or without a trailing colon, and captures the
        /// letter. Because no IgnoreCase option is set, "f" or "f:" do not match.
        /// </summary>
        private static readonly Regex DriveLetterRegex = new Regex(@"^(?<DriveLetter>[A-Z])[:]?$", RegexOptions.Compiled);

        /// <summary>
        /// Mediator used for the directory existence checks and for running Mount.exe.
        /// </summary>
        private readonly IMediator m_mediator;

        [VectorSpec("The index of the Drive to mount. i.e. `0`", nameof(DriveIndex))]
        public IVariableVector<int> DriveIndex { get; }

        [VectorSpec("The index of the Partition to mount.i.e. `1`", nameof(PartitionIndex))]
        public IVariableVector<int> PartitionIndex { get; }

        [StringVectorConstraint(@"^([A-Z])[:]?$")]
        [VectorSpec("The letter of the mounted drive. i.e. `F`.", nameof(MountLetter))]
        public IVariableVector<string> MountLetter { get; }


        public MountExt2(int entityId,
                                        string description,
                                        IVariableVector<int> driveIndex,
                                        IVariableVector<int> partitionIndex,
                                        IVariableVector<string> mountLetter,
                                        IMediator mediator) : base(entityId, description)
        {
            DriveIndex = driveIndex;
            PartitionIndex = partitionIndex;
            MountLetter = mountLetter;
            m_mediator = mediator;
        }

        /// <summary>
        /// At checkup time a missing toolchain is only reported as a warning, so the run can still
        /// go on to ExecuteAsync, which repeats the check and throws.
        /// </summary>
        public override async Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // Check EXT2FSD is installed
            if (!await m_mediator.Send(new DirectoryExistsRequest
            {
                Path = Ext2FsdToolchainPath
            }).ConfigureAwait(false))
            {
                executionContext.Warning($"The EXT2FSD toolchain is not installed at the path '{Ext2FsdToolchainPath}' on this machine.");
            }
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // Both indexes are passed to Mount.exe exactly as resolved, with no range check here.
            int resolvedDrive = await DriveIndex.GetValueAsync(executionContext).ConfigureAwait(false);
            int resolvedPartition = await PartitionIndex.GetValueAsync(executionContext).ConfigureAwait(false);
            string resolvedMountLetter = await MountLetter.GetValueAsync(executionContext).ConfigureAwait(false);

            // Check EXT2FSD is installed
            if (!await m_mediator.Send(new DirectoryExistsRequest
            {
                Path = Ext2FsdToolchainPath
            }).ConfigureAwait(false))
            {
                // Unlike CheckupAsync, a missing toolchain stops execution here.
                throw new InstructionRuntimeException($"The EXT2FSD toolchain is not installed at the path '{Ext2FsdToolchainPath}' on this machine.");
            }

            // Check Mount Letter.
            // Formed Mount Letter needs to match `DriveLetterRegex` for the Mount.exe tool, we ensure the resolved mount letter is matches the formed letter.
            Match matchMountLetter = DriveLetterRegex.Match(resolvedMountLetter);

            // A letter that does not match, such as "FG" or "F:\", stops the instruction before
            // any process is started.
            if (!matchMountLetter.Success)
            {
                throw new InstructionRuntimeException("The Mount Letter is not valid. Format must be 'E:' or 'E'.");
            }

            // Both "F" and "F:" normalise to "F:", which is the form passed to Mount.exe.
            string formedMountLetter = $"{matchMountLetter.Groups["DriveLetter"].Value}:";

            executionContext.Trace($"EXT2FSD FormedMountLetter is {formedMountLetter}.");

            // If the letter's root already resolves as an existing directory, the letter counts as
            // taken and nothing is mounted.
            if (await m_mediator.Send(new DirectoryExistsRequest
            {
                Path = formedMountLetter
            }).ConfigureAwait(false))
            {
                throw new InstructionRuntimeException($"The Mount Letter '{formedMountLetter}' is already in use or mounted.");
            }

            // Example: drive 0, partition 1 and letter "F" run "C:\Program
            // Files\Ext2Fsd\Mount.exe" with the arguments "0 1 F:".
            ProcessOperationResult result =
                await m_mediator.Send(new ProcessExecuteRequest()
                {
                    Program = System.IO.Path.Combine(Ext2FsdToolchainPath, "Mount.exe"),
                    Arguments = $"{resolvedDrive} {resolvedPartition} {formedMountLetter}"
                }).ConfigureAwait(false);

            // The exit code and standard output are traced before the code is checked, so the
            // tool's output is kept in the trace for a failed mount too.
            executionContext.Trace($"EXT2FSD Mount process exited with code {result.ExitCode}.{System.Environment.NewLine}{result.StdOut}.");

            if (result.ExitCode != 0)
            {
                throw new InstructionRuntimeException($"Could not Mount drive to Letter '{formedMountLetter}'.");
            }
        }
    }
}
