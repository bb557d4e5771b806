/*
 * Checks a package archive's signature. The archive at PackageArchiveUri is opened by sending a
 * FileStreamRequest through the mediator, and the stream is passed with the archive's original
 * name to the signature service, whose answer is returned.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Application.Requests.IO.File;
using QualaZo.Tools.Cuistot.Application.Requests.Package;
using MediatR;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Application.Handlers
{
    public class CheckPackageSignatureHandler : IRequestHandler<CheckPackageSignatureRequest, bool>
    {
        private readonly IPackageSignatureService m_packageSignatureService;
        private readonly IMediator m_mediator;

        public CheckPackageSignatureHandler(IPackageSignatureService packageSignatureService,
            IMediator mediator)
        {
            m_packageSignatureService = packageSignatureService;
            m_mediator = mediator;
        }

        public async Task<bool> Handle(CheckPackageSignatureRequest request, CancellationToken cancellationToken)
        {
            // The using block disposes the stream only after VerifyAsync has been awaited, so the
            // service reads an open stream.
            using (FileStream fileStream = await m_mediator.Send(new FileStreamRequest { Append = false, Path = request.PackageArchiveUri }, cancellationToken).ConfigureAwait(false))
            {
                return await m_packageSignatureService.VerifyAsync(request.PackageArchiveOriginalName, fileStream).ConfigureAwait(false);
            }
        }
    }
}
