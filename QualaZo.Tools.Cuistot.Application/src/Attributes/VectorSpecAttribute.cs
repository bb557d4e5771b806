using QualaZo.Tools.Cuistot.Application.Models.Variable;
using System;
using System.Runtime.CompilerServices;

namespace QualaZo.Tools.Cuistot.Application.Attributes
{
    /// <summary>
    /// Constraint's the property to be a variable with an attribute.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class VectorSpecAttribute : Attribute
    {
        /// <summary>
        /// Is Property Optional
        /// </summary>
        public bool Optional { get; }
        /// <summary>
        /// Get the name of the variable to be created.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Get the Description of a variable to be created.
        /// </summary>
        public string Description { get; }
        /// <summary>
        /// A default value given to a variable Spec.
        /// </summary>
        public string DefaultValue { get; }
        /// <summary>
        /// Is Property Assignable by the te script
        /// </summary>
        public bool NotAssignable { get; }
        /// <summary>
        /// Initializes a new instance of the VectorSpecAttribute.
        /// </summary>
        /// <param name="description">The description of the variable to be created.</param>
        /// <param name="name">The name of the variable to be created.</param>
        /// <param name="notAssignable">Specifies that the property should not be assignable.</param>
        /// <param name="mandatory">False makes the variable optional.</param>
        /// <param name="valuePlaceholderName">Another name for <paramref name="name"/>; wins when set.</param>
        /// <param name="defaultValue">Set the default value of the variable; a default makes it optional.</param>
        /// <param name="isOptional">Set the variable to be optional.</param>
        public VectorSpecAttribute(string description, [CallerMemberName] string name = null,bool notAssignable = false,
            bool mandatory = true, string valuePlaceholderName = null, string defaultValue = null, bool isOptional = false)
        {
            Name = valuePlaceholderName ?? name;
            Description = description;
            Optional = isOptional || !mandatory || defaultValue != null;
            DefaultValue = defaultValue ?? string.Empty;
            NotAssignable = notAssignable;
        }
        /// <summary>
        /// Initializes a new instance of the VectorSpecAttribute.
        /// </summary>
        /// <param name="description">The description of the variable to be created.</param>
        /// <param name="name">The name of the variable to be created.</param>
        /// <param name="optional">Set the variable to be optional.</param>
        /// <param name="defaultValue">Set the default value of the variable.</param>
        /// <param name="notAssignable">Specifies that the property should not be assignable.</param>
        public VectorSpecAttribute(string description, bool optional,string defaultValue = "", bool notAssignable = false, [CallerMemberName] string name=null)
        {
            Name = name;
            Description = description;
            Optional = optional;
            DefaultValue = defaultValue;
            NotAssignable = notAssignable;
        }
        /// <summary>
        /// Generates a variable specification from an attribute.
        /// </summary>
        public VectorSpec GetSpec()
        {
            return new VectorSpec()
            {
                Name = Name,
                DefaultValue = DefaultValue,
                NotAssignable = NotAssignable,
                Optional = Optional,
                Description = Description
            };
        }
    }
}
