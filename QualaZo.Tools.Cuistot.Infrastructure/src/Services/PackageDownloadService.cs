/*
 * Holds the logger, mediator and configuration for package downloads, and maps a package id to its
 * file in the download folder. For example, an id becomes
 * '<PackageDownloadTransferPath>/<id>.download'.
 */
using System;
using System.IO;

using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Domain.ValueObjects;

using MediatR;

using Microsoft.Extensions.Options;

namespace QualaZo.Tools.Cuistot.Infrastructure.Services
{
	public partial class PackageDownloadService : IPackageDownloadService
	{
		private readonly Configuration m_configuration;
		private readonly ILog m_log;
		private readonly IMediator m_mediator;

		public PackageDownloadService(
			ILogger factory,
			IMediator mediator,
			IOptions<Configuration> configuration)
		{
			m_log = factory.GetLog(nameof(PackageDownloadService));
			m_mediator = mediator;
			m_configuration = configuration.Value;
		}

		/// <summary>
		/// The Guid is formatted in its default hyphenated form, so each package maps to exactly
		/// one '.download' file.
		/// </summary>
		private string GetPackageFilePath(Guid packageId)
		{
			return Path.Combine(m_configuration.PackageDownloadTransferPath, $"{packageId}.download");
		}
	}
}
