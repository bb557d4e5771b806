/*
 * Supplies the handlers with a new IHalClient for each request.
 */
namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;

public interface IHalClientFactory
{
    IHalClient Create();
}
