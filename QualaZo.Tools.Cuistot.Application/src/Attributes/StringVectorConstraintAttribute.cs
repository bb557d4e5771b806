using System;
using System.Text.RegularExpressions;
using QualaZo.Tools.Cuistot.Application.Interfaces;

namespace QualaZo.Tools.Cuistot.Application.Attributes
{
    /// <summary>
    /// An attribute used to enforce the a miniumum and maximum length on a variable
    /// or a specific regex pattern.
    /// </summary>
    public class StringVectorConstraintAttribute : VectorConstraintAttribute
    {
        /// <summary>
        /// A miniumum length value that a string
        /// should respect.
        /// </summary>
        public int MinLength { get; protected set; }
        /// <summary>
        /// A maximum length value that a string
        /// should respect
        /// </summary>
        public int MaxLength { get; protected set; } = int.MaxValue;
        /// <summary>
        /// A Regex pattern that the string value should match
        /// to be assignable.
        /// </summary>
        public string CustomValidation { get; protected set; }

        /// <summary>
        /// Initializes a new instance of the StringVectorConstraintAttribute.
        /// </summary>
        /// <param name="customValidation">A Regex pattern used to validate a string value</param>
        public StringVectorConstraintAttribute(string customValidation)
        {
            if (!IsValidRegex(customValidation))
            {
                throw new ArgumentException("Custom validation must be a valid Regex.", nameof(customValidation));
            }

            CustomValidation = customValidation;
        }
        /// <summary>
        /// Initializes a new instance of the StringVectorConstraintAttribute.
        /// </summary>
        /// <param name="minLength">A miniumum length that the parameter's value should respect.</param>
        /// <param name="maxLength">A maximum length that the parameter's value should respect.</param>
        public StringVectorConstraintAttribute(int minLength = 0, int maxLength = int.MaxValue)
        {
            MinLength = minLength;
            MaxLength = maxLength;
        }
        private static bool IsValidRegex(string pattern)
        {
            if (string.IsNullOrEmpty(pattern))
            {
                return false;
            }

            try
            {
                Regex.Match("", pattern);
            }
            catch (ArgumentException)
            {
                return false;
            }
            return true;
        }

        public override IVectorConstraint GetConstraint() => this;
    }
}
