using System;

namespace Lantedor.Utils
{
    /// <summary>
    /// Creates objects from primitive values read from SQL
    /// </summary>
    public interface ISqlReaderFactory
    {
        object FromPrimitiveObject(object o);
    }

    /// <summary>
    /// Creates typed objects from primitive values read from SQL
    /// </summary>
    /// <typeparam name="T">Type of the created objects</typeparam>
    public interface ISqlReaderFactory<out T> : ISqlReaderFactory
    {
        new T FromPrimitiveObject(object o);
    }
}
