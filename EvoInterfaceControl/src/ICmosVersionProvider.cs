/*
 * Raises CmosVersionFound with the CMOS version as a string.
 */
using System;

namespace EvoInterfaceControl
{
    internal interface ICmosVersionProvider
    {
        event Action<string> CmosVersionFound;
    }
}
