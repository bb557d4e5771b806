using System;
using System.Diagnostics;

namespace Lantedor.Diagnostics.Performance
{
    /// <summary>
    /// Attribute used for declaring performance counters in a DLL/EXE context.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public class PerformanceCounterAttribute : Attribute
    {
        /// <summary>
        /// Gets performance counter category.
        /// </summary>
        public string CategoryName { get; private set; }

        /// <summary>
        /// Gets performance counter type.
        /// </summary>
        public PerformanceCounterCategoryType CategoryType { get; private set; }

        /// <summary>
        /// Gets performance counter help.
        /// </summary>
        public string HelpString { get; private set; }

        /// <summary>
        /// Create the attribute/
        /// </summary>
        /// <param name="categoryName">Category under which this counter will be created.</param>
        /// <param name="helpString">Help string description this counter.</param>
        /// <param name="categoryType">Category type of the counter to create.</param>
        public PerformanceCounterAttribute(string categoryName, string helpString, PerformanceCounterCategoryType categoryType)
        {
            CategoryName = categoryName;
            HelpString = helpString;
            CategoryType = categoryType;
        }
    }
}
