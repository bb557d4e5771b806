/*
 * Lists the subkey names directly under HKEY_USERS as a new list, read straight from
 * Microsoft.Win32.Registry rather than through the hive factory.
 */
using System.Collections.Generic;
using System.Linq;
using QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry;
using MediatR;
using Microsoft.Win32;

namespace QualaZo.Tools.Cuistot.Infrastructure.Windows.Handlers.Registry
{
    public class RegistryGetAllUsersHandler : RequestHandler<RegistryGetAllUsersRequest, List<string>>
    {
        protected override List<string> Handle(RegistryGetAllUsersRequest request)
        {
            return Microsoft.Win32.Registry.Users.GetSubKeyNames().ToList();
        }
    }
}
