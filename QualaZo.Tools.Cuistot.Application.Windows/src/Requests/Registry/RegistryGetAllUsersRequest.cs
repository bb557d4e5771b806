using System.Collections.Generic;

using MediatR;

namespace QualaZo.Tools.Cuistot.Application.Windows.Requests.Registry
{
    /// <summary>
    ///     The class RegistryGetAllUsers.
    /// </summary>
    /// <seealso cref="IRequest{T}" />
    public class RegistryGetAllUsersRequest : IRequest<List<string>>
    {
    }
}
