using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Requests.Computer
{
    /// <summary>
    /// Request to get the current computer network name.
    /// </summary>
    public class GetComputerNameRequest : IRequest<string>
    {
    }
}
