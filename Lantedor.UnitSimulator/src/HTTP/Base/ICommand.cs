using Lantedor.UnitSimulator.Common.Http;

namespace Lantedor.UnitSimulator.Http.Base
{
    /// <summary>
    /// Each command from http or web service should implement this interface
    /// </summary>
    public interface ICommand
    {
        HttpContext Context { get; }
    }
}
