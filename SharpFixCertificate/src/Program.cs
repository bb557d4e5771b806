using System;
using System.Security.Cryptography.X509Certificates;

using Lantedor.LicensePlateManagement.PlateReader.Certificate;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Lantedor.LicensePlateManagement.Logger;

namespace SharpFixCertificate
{
	/// <summary>
	/// Simple utility to sanity check secured setup. Will log verbose.
	///
	/// Checks the thumbprint in user.config and look for the cert in Windows Store.
	/// If the cert is found, nothing to fix, you exit.
	/// If the cert is not found, it is recovered from disk and put in the Windows Store.
	/// If that fails, a new self-signed certificate is generated and its thumbprint saved in user.config.
	/// The certificate is then bound to the https port.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			var fs = new FileSystem();
			var userConfig = UserConfiguration.Load(fs);

			if( userConfig.PortalSecurityConfiguration.UseHttps )
			{
				var certificateManager = new CertificateManager();
				string thumbprint = userConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint;
				var certificate = certificateManager.GetCertificate( thumbprint );

				if( certificate != null )
				{
					Log.LogInformation( "CertificateManager (Verbose)", $"Config is secured, certificate  {thumbprint} found in Windows Store" );
					return;
				}
				else
				{
					Log.LogInformation( "CertificateManager (Verbose)", "Config is secured, recovering certificate from disk and put it in Windows Store" );
					try
					{
						certificateManager.FixCertificateMissingFromStore( thumbprint );
					}
					catch( Exception )
					{
						Log.LogInformation( "CertificateManager (Verbose)", $"Generating a new self-signed certificate, updating the user.config and rebooting" );
						certificate = certificateManager.GenerateNewSelfSignedCertificate();
						userConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint = certificate.Thumbprint;
						userConfig.Save( fs );
						thumbprint = userConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint;
					}
				}

				Log.LogInformation( "CertificateManager (Verbose)", "Certificate is in store, going to bind port with it" );
				certificateManager.BindCertificateToPort( thumbprint, 443u );
				Log.LogInformation( "CertificateManager (Verbose)", "Port bound, https is configured" );
			}
			else
			{
				Log.LogInformation( "CertificateManager (Verbose)", "Config is NOT secured, https will not be enabled" );
			}
		}

	}
}
