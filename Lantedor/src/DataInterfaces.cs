/*
 * Contracts of the data objects handed between components: time-stamped data, reference-counted
 * data and data tagged with a CommonDataKind (IBuffer implements the three).
 */
using System;
using Lantedor.Memory;

namespace Lantedor
{
    public interface ITimedData
    {
        DateTime Timestamp { get; set; }
    }

    public interface IReferencableData
    {
        void AddRef();
        void Release();
        int ReferenceCount { get; }
    }

    public interface ICommonData
    {
        CommonDataKind Kind { get; }
    }
}
