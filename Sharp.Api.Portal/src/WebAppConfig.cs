using System.Security.Cryptography.X509Certificates;
using Lantedor.LicensePlateManagement.PlateReader.Configuration;
using Lantedor.LicensePlateManagement.PlateReader.Configuration.IO;
using Sharp.Interfaces;
using Lantedor.LicensePlateManagement.PlateReader.Api.Portal.Entities;

namespace Lantedor.LicensePlateManagement.PlateReader.Api.Portal
{
    /// <summary>
    /// This class tracks the global configuration regarding WebApp (Base port and Base scheme). It is mandatory to have
    /// only one configuration instance since teh port and scheme are static since they have to be use PlateManagementHost,
    /// BodyContentAttribute, ExceptionalErrorFilterAttribute, MediaUploadCommon, etc as default value for the URI resolver.
    /// </summary>
    public class WebAppConfig : IWebAppConfig
    {
        #region Fields

        private static WebAppConfig s_instance;
        
        #endregion

        #region Properties

        /// <summary>
        /// Returns the base port used by this instance of WebApp when security is not used.
        /// </summary>
        public static uint BasePort { get; private set; }

        /// <summary>
        /// Returns the scheme (http or https) used by default by this instance of WebApp when security is not used.
        /// </summary>
        public static string BaseScheme { get; private set; }

        /// <summary>
        /// Returns the base port used by this instance of WebApp when security is used.
        /// </summary>
        public static uint SecureBasePort { get; private set; }

        /// <summary>
        /// Returns the scheme (http or https) used by default by this instance of WebApp when security is used.
        /// </summary>
        public static string SecureBaseScheme { get; private set; }

        /// <summary>
        /// Gets cerificate thumbprint for HTTPs bindings, or null if HTTPs is disabled in user settings.
        /// </summary>
        public string CertificateThumbprint { get; }

        /// <summary>
        /// P1—the primary binding in the form of https://+:1234/api
        /// This is the binding that will be used for all initial outbound communication (so it best be reachable from Discovery to
        /// <see cref="NetworkHelper.GetSelfEndpoints"/>). All correctly implemented clients will eventually switch to P2 after
        /// establishing a connection ("eventually" because we need to wait for proper mDNS resolution with priorities).
        /// </summary>
        public string PrimaryHostUrl { get; }

        /// <summary>
        /// P2—the secondary binding in the form of http://+:80/api
        /// This is the one used by correctly implemented clients and can also be used by humans for testing and debugging. The only
        /// caveat is that clients using SignalR need to stick to P1 because there is a bug in the JavaScript version of SignalR that
        /// prevents automatic reconnects in some scenarios if P2 is also used.
        /// </summary>
        public string SecondaryHostUrl { get; }

        /// <summary>
        /// Indicates if we're running in secure mode (using HTTPS).
        /// </summary>
        public bool IsSecured { get; }

        /// <summary>
        /// Returns the port to use with the PrimaryScheme when requests are emmitted to API Portal.
        /// </summary>
        public uint PrimaryPort { get; }

        /// <summary>
        /// Returns the scheme (http or https) to use with the PrimaryPurt when requests are emmitted to API Portal.
        /// </summary>
        public string PrimaryScheme { get; }

        /// <summary>
        /// Returns the port to use with the SecondaryScheme when requests are emmitted to API Portal.
        /// </summary>
        public uint SecondaryPort { get; }

        /// <summary>
        /// Returns the scheme (http or https) to use with the SecondaryPort when requests are emmitted to API Portal.
        /// </summary>
        public string SecondaryScheme { get; }

        /// <summary>
        /// Returns the preferred configuration (the one set in Prefer()).
        /// </summary>
        public static IWebAppConfig Preferred
        {
            get
            {
                return s_instance;
            }
        }

        /// <summary>
        /// Gets the certificate management service instance.
        /// </summary>
        public ICertificateManager CertificateManager { get; }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes the default ports and schemes.
        /// </summary>
        static WebAppConfig()
        {
            ResetPortAndScheme();
        }
        
        /// <summary>
        /// Constructor
        /// </summary>
        public WebAppConfig(IFileSystem fileSystem, ICertificateManager certificateManager)
        {
            if (s_instance == null)
            {
                s_instance = this;
            }

            CertificateManager = certificateManager;

            PrimaryScheme = BaseScheme;
            SecondaryScheme = SecureBaseScheme;

            PrimaryPort = BasePort;
            SecondaryPort = SecureBasePort;

            var userConfig = UserConfiguration.Load(fileSystem);

            X509Certificate2 certificate = null;
            if (userConfig.PortalSecurityConfiguration.UseHttps)
            {
                var activeCertificateThumbprint = userConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint;

                if (!string.IsNullOrEmpty(activeCertificateThumbprint))
                {
                    certificate = CertificateManager.GetCertificate(activeCertificateThumbprint);

                    if (certificate == null)
                    {
                        certificate = CertificateManager.FixCertificateMissingFromStore(activeCertificateThumbprint);
                    }
                    else
                    {
                        CertificateManager.FixCertificateMissingOnDisk(certificate);
                    }
                }
                else
                {
                    var ct = userConfig.PortalSecurityConfiguration.CertificateType;

                    if (ct == CertificateType.SelfSigned || ct == CertificateType.CertificateAuthority)
                    {
                        certificate = CertificateManager.GetCertificate(ct, false);

                        if (certificate != null)
                        {
                            userConfig.PortalSecurityConfiguration.ActiveCertificateThumbprint = certificate.Thumbprint;
                            userConfig.Save(fileSystem);

                            CertificateManager.RenameCertificateFile(ct, certificate.Thumbprint);
                        }
                        else
                        {
                            throw new CertificateNotFoundException("Certificate thumbprint is null.", activeCertificateThumbprint);
                        }
                    }
                }

                if (certificate != null)
                {
                    IsSecured = true;
                    CertificateThumbprint = certificate.Thumbprint;

                    PrimaryPort = SecureBasePort;
                    SecondaryPort = BasePort;

                    PrimaryScheme = SecureBaseScheme;
                    SecondaryScheme = BaseScheme;
                }
            }

            PrimaryHostUrl = $"{PrimaryScheme}://+:{PrimaryPort}/api/";
            SecondaryHostUrl = $"{SecondaryScheme}://+:{SecondaryPort}/api/";
        }

        /// <summary>
        /// Must be global since the URL are hardcoded into WebApp during the initial request.
        /// SetPort must be call before any other initialization otherwise the URL returned by the API will be wrong.
        /// </summary>
        /// <param name="basePort">The port used to started ApiPortal (non secure mode or http)</param>
        /// <param name="securePort">The port used to started ApiPortal (secure mode or https)</param>
        /// <param name="baseScheme">http or https.</param>
        /// <param name="secureBaseScheme">http or https.</param>
        public static void SetPortAndScheme(uint basePort, uint securePort, string baseScheme = "http", string secureBaseScheme = "https")
        {
            BasePort = basePort;

            BaseScheme = baseScheme;

            SecureBasePort = securePort;

            SecureBaseScheme = secureBaseScheme;
        }

        /// <summary>
        /// Allow to modify the base port use be WebApp (for unit test cases)
        /// </summary>
        public static void ResetPortAndScheme()
        {
            BasePort = 80;

            BaseScheme = "http";

            SecureBasePort = 443;

            SecureBaseScheme = "https";
        }

        /// <summary>
        /// Allow to modify the SecureBasePort and SecureBaseScheme port used be WebApp (when running ApiPortalWppTest)
        /// </summary>
        public static void UseSecurePortAndSchemeForTesting()
        {
            SecureBasePort = 9443;

            SecureBaseScheme = "http";
        }

        #endregion

        #region Methods
        
        /// <summary>
        /// Marks this instance being preferred to others.
        /// </summary>
        public void Prefer()
        {
            s_instance = this;
        }

        #endregion
    }
}
