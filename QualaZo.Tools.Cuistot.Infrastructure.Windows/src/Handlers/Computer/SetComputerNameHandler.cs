using QualaZo.Tools.Cuistot.Application.Requests.Computer;
using QualaZo.Tools.Cuistot.Infrastructure.Windows.Helpers;
using MediatR;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Computer
{
    /// <summary>
    /// Renames this computer (physical DNS host name); the new name applies after a reboot.
    /// </summary>
    public class SetComputerNameHandler : RequestHandler<SetComputerNameRequest, bool>
    {
        protected override bool Handle(SetComputerNameRequest request)
        {
            return WindowsHelpers.ComputerRenameFull(request.NewName);
        }
    }
}
