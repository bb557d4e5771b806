/*
 * Loads an assembly from a path and checks that its public key token matches the token stored in
 * Validate. Because it derives from MarshalByRefObject, callers in another application domain can
 * call it through a proxy.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Lantedor.LicensePlateManagement.PlateReader.WebService.Utilities
{
    internal sealed class SignatureValidator : MarshalByRefObject
    {
        public bool Validate(string deployerFilePath)
        {
            // Public key token of deployer.exe
            var publicKey = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };

            // Load file in order to be able to get its public key token. By getting here,
            // we know the file is correctly signed, but we need to compare its key token
            // with our own key token.
            bool signatureIsValid = false;
            // Assembly.LoadFrom loads the file into the current application domain, and a bad path
            // or bad image throws to the caller.
            Assembly loadedDeployerFile = Assembly.LoadFrom(deployerFilePath);
            byte[] publicKeyToken = loadedDeployerFile.GetName().GetPublicKeyToken();
            // Tokens of different lengths, including an empty token from an unsigned assembly, go
            // straight to false.
            if (publicKeyToken.Length == publicKey.Length)
            {
                signatureIsValid = publicKeyToken.SequenceEqual(publicKey);
            }
            return signatureIsValid;
        }
    }
}
