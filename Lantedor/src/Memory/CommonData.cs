/*
 * Wraps an ICommonData object so callers can read its kind and then get a typed view of it.
 * Callers switch on CommonDataKind and then call Get with the matching type. Subclasses reach the
 * same object through the protected Data field.
 */
using System;
using Lantedor.Diagnostics;


namespace Lantedor.Memory
{
    /// <summary>
    /// Base class of <see cref="ICommonData" /> 
    /// This class needs to be specialized to store the specific data.  For example <see cref="ClosedCaptionData" /> is implemented for the closed
    /// captions.  
    /// </summary>
    /// <remarks>
    /// The user code can directly instantiate this class but then, it needs to verify from the <see cref="CommonDataKind" /> property to know what data is stored.  
    /// Deriving this class and using it increases performance since the data is statically typed.
    /// </remarks>
    public class CommonData
    {
        #region Properties

        /// <summary>
        /// Gets the <see cref="CommonDataKind" /> representing the object held by the common data object.
        /// </summary>
        /// <value>The <see cref="CommonDataKind" /> representing the object held by the common data object..</value>
        public CommonDataKind CommonDataKind
        {
            // Read through to the wrapped object on every call, so the kind always reflects that
            // object rather than a value captured at construction.
            get { return Data.Kind; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Set once by the constructor and never replaced, so Get and CommonDataKind always see the
        /// same object.
        /// </summary>
        protected readonly ICommonData Data;

        #endregion

        #region Constructors and Desctructor

        public CommonData(ICommonData data)
        {
            Guard.NotNull(data, "data");

            Data = data;
        }

        #endregion

        /// <summary>
        /// Gets the metadata as a given type.
        /// </summary>
        /// <typeparam name="T">The expected type of metadata.</typeparam>
        /// <remarks>
        /// Generic method that allows you to avoid extra casts in subclasses.
        /// </remarks>
        public T Get<T>() where T : ICommonData
        {
            // Plain cast with no kind check: when the wrapped object is not a T this throws
            // InvalidCastException, so check CommonDataKind first when the stored type is not
            // known.
            return (T) Data;
        }
    }
}
