/*
 * An instruction that compares versions and writes a boolean result to Output. ExecuteAsync reads
 * every input vector from the execution context, then picks a comparison from Type. Between uses
 * LowerBound, HigherBound and Include, while every other type uses Input against ComparedTo. The
 * result is stored through ApplyOutputValueAsync. CheckupAsync performs no validation.
 */
using QualaZo.Tools.Cuistot.Application.Attributes;
using QualaZo.Tools.Cuistot.Application.Interfaces;
using QualaZo.Tools.Cuistot.Application.Models.Instructions;
using QualaZo.Tools.Cuistot.Application.Models.Wrappers;
using System;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Models.Comparison
{
    public class VerifyVersion : BaseInstructionWithOutput<bool>
    {
        /// <summary>
        /// Between is the only member that uses the bound and Include inputs. The other six members
        /// compare Input with ComparedTo.
        /// </summary>
        public enum CompareType
        {
            EqualTo,
            NotEqualTo,
            LowerThan,
            LowerOrEqualTo,
            HigherThan,
            HigherOrEqualTo,
            Between
        }

        /// <summary>
        /// Both equals Lower | Higher (1 | 2 = 3), so it means both bounds are inclusive.
        /// </summary>
        [Flags]
        public enum IncludeBounds
        {
            None = 0,
            Lower = 1,
            Higher = 2,
            Both = 3
        }

        public enum BoundsEnum
        {
            HigherBound,
            HigherBoundIncluded,
            LowerBound,
            LowerBoundIncluded
        }

        [VectorSpec("The lower bound in case of a between", true, "0.0.0.0", false, "LowerBound")]
        public IVariableVector<Version> LowerBound { get; }

        [VectorSpec("The higher bound in case of a between", true, "0.0.0.0", false, "HigherBound")]
        public IVariableVector<Version> HigherBound { get; }

        [VectorSpec("The version to compare to.", true, "0.0.0.0", false, "ComparedTo")]
        public IVariableVector<Version> ComparedTo { get; }

        [VectorSpec("The bounds to include in a between verification", true, "None", false, "Include")]
        public IVariableVector<IncludeBounds> Include { get; }

        [VectorSpec("The output result.", "Output")]
        public override IVariableVector<bool> Output { get; }

        [VectorSpec("The type of comparison that needs to be done.", "Type")]
        public IVariableVector<CompareType> Type { get; }

        [VectorSpec("The input version to be verified in a comparison.", "Input")]
        public IVariableVector<Version> Input { get; }

        public VerifyVersion(
            int entityId,
            string description,
            IVariableVector<Version> input,
            IVariableVector<Version> comparedTo,
            IVariableVector<CompareType> type,
            IVariableVector<bool> output,
            IVariableVector<Version> lowerBound,
            IVariableVector<Version> higherBound,
            IVariableVector<IncludeBounds> include) :
            base(entityId, description)
        {
            Input = input;
            ComparedTo = comparedTo;
            Type = type;
            Output = output;
            LowerBound = lowerBound;
            HigherBound = higherBound;
            Include = include;
        }

        public override Task CheckupAsync(IInstructionExecutionContext executionContext)
        {
            return Task.CompletedTask;
        }

        public override async Task ExecuteAsync(IInstructionExecutionContext executionContext)
        {
            // All six vectors are read on every run, even those the chosen comparison ignores.
            var version = await Input.GetValueAsync(executionContext).ConfigureAwait(false);
            var type = await Type.GetValueAsync(executionContext).ConfigureAwait(false);
            var lowerBound = await LowerBound.GetValueAsync(executionContext).ConfigureAwait(false);
            var higherBound = await HigherBound.GetValueAsync(executionContext).ConfigureAwait(false);
            var comparedTo = await ComparedTo.GetValueAsync(executionContext).ConfigureAwait(false);
            var isBetweenType = await Include.GetValueAsync(executionContext).ConfigureAwait(false);

            bool result;

            switch (type)
            {
                case CompareType.EqualTo:
                    result = EqualsTo(version, comparedTo);
                    break;
                case CompareType.NotEqualTo:
                    result = NotEqualsTo(version, comparedTo);
                    break;
                case CompareType.LowerThan:
                    result = LowerThan(version, comparedTo);
                    break;
                case CompareType.LowerOrEqualTo:
                    result = LowerOrEqualTo(version, comparedTo);
                    break;
                case CompareType.HigherThan:
                    result = HigherThan(version, comparedTo);
                    break;
                case CompareType.HigherOrEqualTo:
                    result = HigherOrEqualTo(version, comparedTo);
                    break;
                case CompareType.Between:
                    result = Between(isBetweenType, version, lowerBound, higherBound);
                    break;
                default:
                    // This is reached when Type holds an integer cast to CompareType that matches
                    // no named member.
                    throw new ArgumentOutOfRangeException();
            }

            await ApplyOutputValueAsync(executionContext, result).ConfigureAwait(false);
        }

        /// <summary>
        /// Each bound is checked separately: the lower bound is inclusive only when include is
        /// exactly Lower or Both, and the higher bound only when include is exactly Higher or Both.
        /// Any other value, such as None, makes the bound strict. For example, with version 1.2,
        /// lowerBound 1.0 and higherBound 1.2: Lower gives 1.2 &gt;= 1.0 true but 1.2 &gt; 1.2
        /// false, so the result is false; Both gives true.
        /// </summary>
        private bool Between(IncludeBounds include, Version version, Version lowerBound, Version higherBound)
        {
            return (include == IncludeBounds.Lower || include == IncludeBounds.Both ? version >= lowerBound : version > lowerBound) &&
                   (include == IncludeBounds.Higher || include == IncludeBounds.Both ? higherBound >= version : higherBound > version);
        }
        /// <summary>
        /// System.Version compares Major, Minor, Build and Revision in that order, and an unset
        /// component counts as lower than 0. That makes 1.2 lower than 1.2.0.
        /// </summary>
        private bool HigherOrEqualTo(Version version, Version comparedTo)
        {
            return version >= comparedTo;
        }

        private bool HigherThan(Version version, Version comparedTo)
        {
            return version > comparedTo;
        }

        private bool LowerOrEqualTo(Version version, Version comparedTo)
        {
            return version <= comparedTo;
        }

        private bool LowerThan(Version version, Version comparedTo)
        {
            return version < comparedTo;
        }

        /// <summary>
        /// Equality requires all four components to match, so 1.2 and 1.2.0 are not equal because
        /// one Build value is unset and the other is 0.
        /// </summary>
        private bool EqualsTo(Version version, Version comparedTo)
        {
            return version == comparedTo;
        }

        private bool NotEqualsTo(Version version, Version comparedTo)
        {
            return version != comparedTo;
        }
    }
}
