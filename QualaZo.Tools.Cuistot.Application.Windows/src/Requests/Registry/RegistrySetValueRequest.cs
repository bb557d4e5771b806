using MediatR;

using QualaZo.Tools.Cuistot.Application.Enumerations;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry
{
    /// <summary>
    ///     The class RegistrySetValue.
    /// </summary>
    public class RegistrySetValueRequest  : IRequest
    {
        /// <summary>
        ///     Gets or sets the hive of the registry entry.
        /// </summary>
        /// <value>The hive.</value>
        public Hive Hive { get; set; }

        /// <summary>
        ///     Gets or sets the name of the registry.
        /// </summary>
        /// <value>The name.</value>
        public string Name { get; set; }

        /// <summary>
        ///     Gets or sets the sub key path of the registry entry.
        /// </summary>
        /// <value>The sub key.</value>
        public string SubKey { get; set; }

        /// <summary>
        ///     Gets or sets the value.
        /// </summary>
        /// <value>The value.</value>
        public object Value { get; set; }

        /// <summary>
        ///     Gets or sets the kind of the value.
        /// </summary>
        /// <value>The kind of the value.</value>
        public ValueKind ValueKind { get; set; }
    }
}
