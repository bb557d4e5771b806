/*
 * Reads a description, a display name, and hidden and secured flags from a given attribute
 * instance.
 */
using System;

namespace Lantedor.Diagnostics.Logging
{
    public interface IDebugMethodAttribute
    {
        string GetDescription(Attribute attribute);
        string GetDisplayName(Attribute attribute);
        bool GetIsHidden(Attribute attribute);
        bool GetIsSecured(Attribute attribute);
    }
}
