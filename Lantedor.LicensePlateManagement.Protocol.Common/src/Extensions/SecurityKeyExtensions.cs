namespace Lantedor.LicensePlateManagement.Protocol.Common.Extensions
{
    #region Usings

    using System;
    using System.Security.Cryptography;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Crypto.Parameters;
    using Org.BouncyCastle.Math;

    #endregion

    /// <summary>
    /// Provides helpers as extensions for a asymmetric key.
    /// </summary>
    public static class SecurityKeyExtensions
    {
        /// <summary>
        /// Converts the net .NET asymmetric key to a BouncyCastle private key.
        /// </summary>
        /// <param name="dotnetKey">The dotnet key.</param>
        /// <returns>The bouncy castle private key.</returns>
        public static AsymmetricKeyParameter ToBouncyCastlePrivateKey(this AsymmetricAlgorithm dotnetKey)
        {
            var asRsaKey = (RSACryptoServiceProvider)dotnetKey;
            var rsaExportParameters = asRsaKey.ExportParameters(true);
            return new RsaPrivateCrtKeyParameters(
                new BigInteger(1, rsaExportParameters.Modulus),
                new BigInteger(1, rsaExportParameters.Exponent),
                new BigInteger(1, rsaExportParameters.D),
                new BigInteger(1, rsaExportParameters.P),
                new BigInteger(1, rsaExportParameters.Q),
                new BigInteger(1, rsaExportParameters.DP),
                new BigInteger(1, rsaExportParameters.DQ),
                new BigInteger(1, rsaExportParameters.InverseQ));
        }

        /// <summary>
        /// Converts the net BouncyCastle private key to a .NET private key.
        /// </summary>
        /// <param name="bouncyCastleKey">The BouncyCastle key.</param>
        /// <returns>The .NET private key.</returns>
        public static AsymmetricAlgorithm ToDotNetPrivateKey(this AsymmetricKeyParameter bouncyCastleKey)
        {
            var keyParams = (RsaPrivateCrtKeyParameters)bouncyCastleKey;
            var cspParameters = new CspParameters();
            cspParameters.KeyContainerName = Guid.NewGuid().ToString();
            cspParameters.KeyNumber = 1;
            cspParameters.Flags = CspProviderFlags.UseMachineKeyStore;
            var provider = new RSACryptoServiceProvider(cspParameters);

            var rsaParameters = new RSAParameters
            {
                Modulus = keyParams.Modulus.ToByteArrayUnsigned(),
                P = keyParams.P.ToByteArrayUnsigned(),
                Q = keyParams.Q.ToByteArrayUnsigned(),
                DP = keyParams.DP.ToByteArrayUnsigned(),
                DQ = keyParams.DQ.ToByteArrayUnsigned(),
                InverseQ = keyParams.QInv.ToByteArrayUnsigned(),
                D = keyParams.Exponent.ToByteArrayUnsigned(),
                Exponent = keyParams.PublicExponent.ToByteArrayUnsigned()
            };
            try
            {
                provider.ImportParameters(rsaParameters);
            }
            catch (CryptographicException)
            {
                // The caller retries with a new key pair, so the container made for this one is deleted.
                provider.PersistKeyInCsp = false;
                provider.Clear();
                throw;
            }

            return provider;
        }
    }
}
