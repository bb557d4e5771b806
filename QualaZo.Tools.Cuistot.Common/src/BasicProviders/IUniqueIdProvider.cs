/*
 * Declares an abstraction whose NewId property yields a Guid identifier.
 */
namespace QualaZo.Tools.Cuistot.Common.BasicProviders
{
    using System;

    public interface IUniqueIdProvider
    {
        Guid NewId { get; }
    }
}
