/*
 * Reads a category string from a given attribute instance.
 */
using System;

namespace Lantedor.Diagnostics.Logging
{
    public interface IUserCommandAttribute
    {
        string GetCategory(Attribute attribute);
    }
}
