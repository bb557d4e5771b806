using System;
using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Computer
{
    /// <summary>
    /// Answers the name of this computer.
    /// </summary>
    public class GetComputerNameHandler : RequestHandler<GetComputerNameRequest, string>
    {
        protected override string Handle(GetComputerNameRequest request)
        {
            return Environment.MachineName;
        }
    }
}
