/*
 * Returns a new HalClient on every Create call and never reuses one.
 */
using QualaZo.Tools.Cuistot.Infrastructure.SharpV.Interfaces;

namespace QualaZo.Tools.Cuistot.Infrastructure.SharpV.Models;

public class HalClientFactory : IHalClientFactory
{
    public IHalClient Create()
    {
        return new HalClient();
    }
}
