/*
 * Tags fields, such as SigningFormat.Gs01, with a signing value string kept by ValueAttribute.
 */
using System;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Constants;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Attributes;

/// <summary>
/// AllowMultiple lets one field carry several signing values.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
public class SigningValueAttribute : ValueAttribute
{
    public SigningValueAttribute(string value) : base(value) { }
}
