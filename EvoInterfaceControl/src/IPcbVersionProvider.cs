/*
 * Declares the argument-less PcbVersionFound event.
 */
using System;

namespace EvoInterfaceControl
{
    internal interface IPcbVersionProvider
    {
        event Action PcbVersionFound;
    }
}
