/*
 * Signs and verifies package files with the RSA key of the certificate from ICertificateProvider,
 * using SHA-256 and PKCS#1 padding. What gets signed is the lowercased UTF-8 file name followed by
 * the file's bytes. Signing hashes that sequence and passes the result to WriteSignature on the
 * same stream. Verifying reads a signature back with ReadSignature, treats everything before it as
 * the signed content, rebuilds the same name-plus-content sequence and checks it with the public
 * key. Only the GS01 format is handled in either direction, and both public methods report
 * failures as false once their argument checks pass.
 */
using QualaZo.Tools.Cuistot.Application.Infrastructure;
using QualaZo.Tools.Cuistot.Common.Logging;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Enumerations;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Extensions;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Models;
using QualaZo.Tools.Cuistot.Infrastructure.Gpack.Streams;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace QualaZo.Tools.Cuistot.Infrastructure.Gpack.Services
{
	/// <inheritdoc />
	public class PackageSignatureService : IPackageSignatureService
	{
		/// <summary>
		/// Source of PackageSignatureCertificate, read on every call. Signing needs its private key
		/// and verifying needs its public key.
		/// </summary>
		private readonly ICertificateProvider m_certificateProvider;
		private readonly ILog m_log;

		/// <summary>
		/// Initializes a new instance of the <see cref="PackageSignatureService"/> class.
		/// </summary>
		/// <param name="logger">The logging tool.</param>
		/// <param name="certificateProvider">The provider of certificates.</param>
		public PackageSignatureService(ILogger logger, ICertificateProvider certificateProvider)
		{
			if (logger == null)
			{
				throw new ArgumentNullException(nameof(logger));
			}

			if (certificateProvider == null)
			{
				throw new ArgumentNullException(nameof(certificateProvider));
			}

			m_certificateProvider = certificateProvider;
			m_log = logger.GetLog(nameof(PackageSignatureService));
		}

		/// <inheritdoc />
		public async Task<bool> SignAsync(string fileName, Stream stream)
		{
			// These checks sit outside the try, so bad arguments throw instead of returning false.
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			if (string.IsNullOrWhiteSpace(fileName))
			{
				throw new ArgumentNullException(nameof(fileName));
			}

			try
			{
				// We only support this format for now.
				m_log.Trace($"About to sign '{fileName}' using the GS01 signature format.");
				await SignFile(SigningFormat.Gs01, fileName, stream).ConfigureAwait(false);

				return true;
			}
			catch (Exception e)
			{
				// Any exception from signing, including a certificate without a usable private
				// key, is logged and reported as false.
				m_log.Error($"Could not sign '{fileName}' file. Error '{e.Message}'.", e);
				return false;
			}
		}

		/// <inheritdoc />
		public async Task<bool> VerifyAsync(string fileName, Stream stream)
		{
			// Same rule as in SignAsync: argument errors throw, and only later failures become
			// false.
			if (stream == null)
			{
				throw new ArgumentNullException(nameof(stream));
			}

			if (string.IsNullOrWhiteSpace(fileName))
			{
				throw new ArgumentNullException(nameof(fileName));
			}

			// The signature has no impact on the file's name, ignore case.
			fileName = fileName.ToLowerInvariant();

			m_log.Trace($"About to verify signature for file '{fileName}'.");

			try
			{
				// The stream position after this call is used to locate the signature, on the
				// assumption that the signature data ends exactly there.
				var signature = await stream.ReadSignature().ConfigureAwait(false);

				// calculate signature data offset/length
				var signatureStartPosition = stream.Position - signature.Data.Length;

				// rewind stream and verify signatures
				stream.Seek(0, SeekOrigin.Begin);

				using (var fileNameStream = new MemoryStream())
				{
					// The lowercased name is UTF-8 encoded exactly as in SignGs01File, so
					// "Setup.ZIP" and "setup.zip" verify against the same signature.
					var fileBytes = Encoding.UTF8.GetBytes(fileName);
					await fileNameStream.WriteAsync(fileBytes, 0, fileBytes.Length).ConfigureAwait(false);
					fileNameStream.Position = 0;

					// The signed content is the bytes from 0 up to signatureStartPosition. For
					// example, a position of 10,256 after reading a 256-byte signature gives
					// 10,000 content bytes, leaving out the signature. Putting the name stream
					// first reproduces the sequence SignGs01File hashed.
					using (var dataStream = new SubStream(stream, 0, signatureStartPosition))
					using (Stream concatenatedStream = new ConcatenatedStream(new Stream[] { fileNameStream, dataStream }))
					{
						// Test to validate the signature
						if (ValidateSignature(signature.Format, concatenatedStream, signature.Data))
						{
							m_log.Trace(
								$"A signature with format '{signature.Format}' was valid for file '{fileName}'.");
							return true;
						}

						m_log.Warning(
							$"The signature with format '{signature.Format}' was not valid for file '{fileName}'.");
						return false;
					}
				}
			}
			catch (Exception e)
			{
				// Unreadable signatures, unsupported formats and unusable keys all end here and
				// yield false.
				m_log.Error($"Unexpected verification error: {e.Message}", e);
				return false;
			}
		}

		/// <summary>
		/// Dispatches by format. Any format other than GS01 throws ArgumentOutOfRangeException,
		/// which SignAsync turns into false.
		/// </summary>
		private Task SignFile(SigningFormat format, string file, Stream stream)
		{
			if (format == SigningFormat.Gs01)
			{
				return SignGs01File(file, stream);
			}

			throw new ArgumentOutOfRangeException(nameof(format), format, null);
		}

		private async Task SignGs01File(string fileName, Stream stream)
		{
			// Checked first, so a public-only certificate fails before any hashing.
			if (!m_certificateProvider.PackageSignatureCertificate.HasPrivateKey)
			{
				throw new Exception("The given certificate has no private part thus cannot be used to sign the file.");
			}

			// The signature has no impact on the file's name, ignore case.
			fileName = fileName.ToLowerInvariant();

			using (var fileNameStream = new MemoryStream())
			{
				var fileBytes = Encoding.UTF8.GetBytes(fileName);
				await fileNameStream.WriteAsync(fileBytes, 0, fileBytes.Length).ConfigureAwait(false);
				fileNameStream.Position = 0;

				// The stream is not rewound before this, so the signed bytes run from its position
				// on entry. Verification hashes from offset 0, so the two agree only when signing
				// starts at the beginning.
				Stream concatenatedStream = new ConcatenatedStream(new Stream[] { fileNameStream, stream });

				var rsaPrivate = m_certificateProvider.PackageSignatureCertificate.GetRSAPrivateKey();
				// default here is null, the result when the certificate has no RSA private key.
				if (rsaPrivate == default)
				{
					throw new Exception("The given certificate private part cannot be used to sign the file. Invalid RSA key.");
				}

				m_log.Trace($"About to create signature for '{fileName}' using the GS01 signature format and using certificate with thumbprint='{m_certificateProvider.PackageSignatureCertificate.Thumbprint}'.");
				// sign file
				var signature = rsaPrivate.SignData(
					concatenatedStream, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

				// write signature
				m_log.Trace($"About to apply signature to '{fileName}'.");
				await stream.WriteSignature(new SignatureModel(SigningFormat.Gs01, signature)).ConfigureAwait(false);
			}
		}

		private bool ValidateGs01Signature(Stream data, byte[] signature)
		{
			// Hashes the data and then verifies that hash. This matches SignData's hash-then-sign
			// because the algorithm and padding are the same.
			var hasher = (HashAlgorithm)CryptoConfig.CreateFromName(HashAlgorithmName.SHA256.Name);

			var hash = hasher.ComputeHash(data);

			// The key checks run after hashing, so a missing key is reported only after the whole
			// stream has been read.
			if (m_certificateProvider.PackageSignatureCertificate.PublicKey == null)
			{
				throw new Exception("The given certificate public part cannot be used to verify signature of the file. Key is null.");
			}

			var rsaPublic = m_certificateProvider.PackageSignatureCertificate.GetRSAPublicKey();
			if (rsaPublic == null)
			{
				throw new Exception("The given certificate public part cannot be used to verify signature of the file. Invalid RSA key.");
			}

			return rsaPublic.VerifyHash(
				hash, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}

		/// <summary>
		/// Rejects null inputs, then dispatches by format. As in SignFile, only GS01 is supported.
		/// </summary>
		private bool ValidateSignature(SigningFormat format, Stream data, byte[] signature)
		{
			if (signature == null)
			{
				throw new ArgumentNullException(nameof(signature));
			}

			if (data == null)
			{
				throw new ArgumentNullException(nameof(data));
			}

			if (format == SigningFormat.Gs01)
			{
				return ValidateGs01Signature(data, signature);
			}

			throw new ArgumentOutOfRangeException(nameof(format), format, null);
		}
	}
}
