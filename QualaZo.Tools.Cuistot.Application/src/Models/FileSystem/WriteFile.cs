/*
 * Writes text content to a file, either replacing what is there or appending to it. ExecuteAsync
 * resolves the path, content and append vectors, prefixes a relative path with the runner root
 * path and sends one write request through the mediator. Unlike the read and move instructions, it
 * does not check beforehand whether the file exists; how a missing file is handled rests with the
 * write request's handler. Any exception from the write is wrapped in an
 * InstructionRuntimeException.
 */
using MediatR;
using System;
using System.Threading.Tasks;
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Exceptions;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Models.FileSystem
{
    /// <summary>
    /// This instruction writes content to a file
    /// </summary>
    public class WriteFile : BaseInstruction
    {
        /// <summary>
        /// Sends the single write request built in ExecuteAsync.
        /// </summary>
        private readonly IMediator m_mediator;

        /// <summary>
        /// The current path of the file to write into.
        /// </summary>
        [StringVectorConstraint(0, 255)]
        [VectorSpec(description: "The path of the file to write into.", name: "Path", mandatory: false)]
        public IVariableVector<string> Path { get; }

        /// <summary>
        /// The content to write.
        /// </summary>
        [VectorSpec(description: "The content to write in the file.", name: "Content", mandatory: false)]
        public IVariableVector<string> Content { get; }

        /// <summary>
        /// A bool that represents if the content should be appended at the end of the file or overwrite the file.
        /// </summary>
        [VectorSpec(description: "A bool that represents if the content should be appended at the end of the file or overwrite the file.", defaultValue:"false", name: "Append")]
        public IVariableVector<bool> Append { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        public WriteFile(
            int entityId,
            string description,
            IVariableVector<string> path,
            IVariableVector<string> content,
            IVariableVector<bool> append,
             IMediator mediator)
            : base(entityId, description)
        {
            // The vectors are kept unresolved until ExecuteAsync.
            m_mediator = mediator;
            Path = path;
            Content = content;
            Append = append;
        }

        /// <inheritdoc />
        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            // No checks run ahead of execution; an already completed task is returned.
            return Task.CompletedTask;
        }

        /// <inheritdoc />
        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            string path = await Path.GetValueAsync(executionContext).ConfigureAwait(false);
            string content = await Content.GetValueAsync(executionContext).ConfigureAwait(false);
            // Append goes straight into the request and defaults to "false" through its attribute,
            // which by its description means the file is overwritten.
            bool append = await Append.GetValueAsync(executionContext).ConfigureAwait(false);

            // A relative path such as "out/report.txt" with root "/srv/run" becomes
            // "/srv/run/out/report.txt".
            if (!System.IO.Path.IsPathRooted(path))
            {
                path = System.IO.Path.Combine(executionContext.GetRunnerRootPath(), path);
                executionContext.Trace($"The {nameof(Path)} path is relative. Path was appended with runner root path. It is now {path}.");
            }

            // Wrapping the write gives callers one "File write Failure." error, with the handler's
            // exception as its inner exception.
            try
            {
                executionContext.Trace($"Writing into file '{path}'.");
                var fileWriteArgs = new FileWriteRequest { Path = path, Content = content, Append = append };
                await m_mediator.Send(fileWriteArgs).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                throw new InstructionRuntimeException("File write Failure.", exception);
            }
        }
    }
}
