/*
 * Declares an abstraction that returns the current time as a UTC DateTimeOffset.
 */
namespace QualaZo.Tools.Cuistot.Common.BasicProviders
{
    using System;

    public interface IDateTimeProvider
    {
        DateTimeOffset UtcNow { get; }
    }
}
