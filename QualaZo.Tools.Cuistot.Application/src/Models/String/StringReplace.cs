/*
 * Replaces text by regular expression as an instruction step. ExecuteAsync resolves the Source,
 * Match and ReplaceWith vectors in the execution context, builds a Regex from Match, replaces
 * every match in Source and stores the result through the Output vector. Checkup validates
 * nothing, so a bad pattern only fails during execution.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.String
{
    public class StringReplace : BaseInstructionWithOutput<string>
    {
        public StringReplace(int entityId,
            string description,
            IVariableVector<string> source,
            IVariableVector<string> match,
            IVariableVector<string> replaceWith,
            IVariableVector<string> output)
            : base(entityId, description)
        {
            Source = source;
            Match = match;
            ReplaceWith = replaceWith;
            Output = output;
        }

        /// <summary>
        /// The regex match to find in the source text.
        /// </summary>
        [VectorSpec("The regex match to find in the source text.")]
        public IVariableVector<string> Match { get; }

        /// <summary>
        /// The result text after match/replace occurred.
        /// </summary>
        [VectorSpec("The result text after match/replace occurred.")]
        public override IVariableVector<string> Output { get; }

        /// <summary>
        /// The value used to replace all matches.
        /// </summary>
        [VectorSpec("The value used to replace all matches.")]
        public IVariableVector<string> ReplaceWith { get; }

        /// <summary>
        /// The source in which match and replacing will occur.
        /// </summary>
        [VectorSpec("The source in which match and replacing will occur.")]
        public IVariableVector<string> Source { get; }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            var source = await Source.GetValueAsync(executionContext).ConfigureAwait(false);
            var match = await Match.GetValueAsync(executionContext).ConfigureAwait(false);
            var replaceWith = await ReplaceWith.GetValueAsync(executionContext).ConfigureAwait(false);

            // A new Regex is built on every execution with default options, so matching is
            // case-sensitive; an invalid pattern makes the constructor throw ArgumentException out
            // of ExecuteAsync.
            var regex = new Regex(match);
            // Replace substitutes every non-overlapping match and honours substitutions such as $1
            // in the replacement text; e.g. source 'a1b22', match '\d+' and replaceWith '#' give
            // 'a#b#'.
            var result = regex.Replace(source, replaceWith);

            // The result is stored last, so Output stays untouched if resolving or replacing
            // throws.
            await ApplyOutputValueAsync(executionContext, result).ConfigureAwait(false);
        }
    }
}
