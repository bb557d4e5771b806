using MediatR;

using QualaZo.Tools.Cuistot.Application.Enumerations;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry
{
    /// <summary>
    ///     The class RegistryGetSubkeyValue.
    /// </summary>
    /// <seealso cref="IRequest{T}" />
    public class RegistryGetSubkeyValueRequest  : IRequest<object>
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
    }
}
