/*
 * Tightens the host's Schannel and .NET Framework TLS settings by writing values under
 * HKEY_LOCAL_MACHINE. DisableProtocol picks the Client and Server subkeys for one Protocols
 * member, creating them if they are absent. It then sets DisableByDefault to 1 on the client key
 * and Enabled to 0 on the server key. SetSystemDefaultTlsAndStrongCrypto sets
 * SystemDefaultTlsVersions and SchUseStrongCrypto to 1 under both the native and the WOW6432Node
 * views of two .NET Framework keys. Both methods log failures instead of throwing, so a caller
 * cannot tell whether a change was applied.
 */
using System;
using System.Collections.Generic;
using Lantedor.LicensePlateManagement.Logger;
using Microsoft.Win32;

namespace Lantedor.LicensePlateManagement.PlateReader.Security
{
    /// <summary>
    /// Security provider class.
    /// </summary>
    internal static class SecurityProvider
    {
        /// <summary>
        /// Disable the protocol passed in parameters.
        /// </summary>
        /// <param name="protocol">The protocol to disable</param>
        public static void DisableProtocol( Protocols protocol )
        {
            // Both keys start null so that the finally block can close whichever ones were opened
            // before a failure.
            RegistryKey clientKeyPath = null;
            RegistryKey serverKeyPath = null;

            try
            {
                // The switch has no default, so a value outside the enum leaves both keys null and
                // reaches the exception below, which is then logged.
                switch ( protocol )
                {
                    case Protocols.Pct1:
                        Log.LogInformation( "Plate Reader", "Disabling the PCT 1.0 protocol" );
                        // CreateSubKey opens the key if it exists or creates it together with any
                        // missing parents, and it needs write access to HKLM; an access failure
                        // throws and is caught below.
                        clientKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\PCT 1.0\Client" );
                        serverKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\PCT 1.0\Server" );
                        break;
                    case Protocols.Ssl2:
                        Log.LogInformation( "Plate Reader", "Disabling the SSL 2.0 protocol" );
                        clientKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\SSL 2.0\Client" );
                        serverKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\SSL 2.0\Server" );
                        break;
                    case Protocols.Ssl3:
                        Log.LogInformation( "Plate Reader", "Disabling the SSL 3.0 protocol" );
                        clientKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\SSL 3.0\Client" );
                        serverKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\SSL 3.0\Server" );
                        break;
                    case Protocols.Tls10:
                        Log.LogInformation( "Plate Reader", "Disabling the TLS 1.0 protocol" );
                        clientKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\TLS 1.0\Client" );
                        serverKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\TLS 1.0\Server" );
                        break;
                    case Protocols.Tls11:
                        Log.LogInformation( "Plate Reader", "Disabling the TLS 1.1 protocol" );
                        clientKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\TLS 1.1\Client" );
                        serverKeyPath = Registry.LocalMachine.CreateSubKey( @"SYSTEM\CurrentControlSet\Control\SecurityProviders\Schannel\Protocols\TLS 1.1\Server" );
                        break;
                }

                // Also catches the case where only one of the two keys came back.
                if ( clientKeyPath == null || serverKeyPath == null )
                {
                    throw new Exception( "Registry.LocalMachine.CreateSubKey returned null." );
                }

                // The string values are stored as DWORD, so each one is converted to the number it
                // spells: 1 for the client key and 0 for the server key.
                clientKeyPath.SetValue( "DisableByDefault", "00000001", RegistryValueKind.DWord );
                serverKeyPath.SetValue( "Enabled", "00000000", RegistryValueKind.DWord );
            }
            catch ( Exception exc )
            {
                // The error is logged with the protocol name and then swallowed, so the method
                // still returns normally.
                Log.LogError( "Plate Reader", string.Format( "Could not create the registry sub-key in order to disable the protocol {0}.", protocol ), exc );
            }
            finally
            {
                // The registry handles are released whether or not the values were written.
                clientKeyPath?.Close();
                serverKeyPath?.Close();
            }
        }

        /// <summary>
        /// Forces .Net Framework to use the highest available TLS version going as high as TLS 1.2. Inspired by https://support.microsoft.com/en-us/help/3080079/update-to-add-support-for-tls-1-1-and-tls-1-2
        /// </summary>
        public static void SetSystemDefaultTlsAndStrongCrypto()
        {
            // Each entry is a .NET Framework key; the WOW6432Node entries are the 32-bit registry
            // view on 64-bit Windows.
            var subKeyPaths = new List<string>
            {
                @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v2.0.50727",  // 2.0.50727 is a magic string that actually corresponds to .Net Framework v3.5
                @"SOFTWARE\WOW6432Node\Microsoft\.NETFramework\v4.0.30319",
                @"SOFTWARE\Microsoft\.NETFramework\v2.0.50727", // 2.0.50727 is a magic string that actually corresponds to .Net Framework v3.5
                @"SOFTWARE\Microsoft\.NETFramework\v4.0.30319"
            };

            // Each path has its own try block, so a failure on one key is logged and the remaining
            // keys are still processed.
            foreach ( string subKeyPath in subKeyPaths )
            {
                RegistryKey netSecurityKeyPath = null;
                try
                {
                    netSecurityKeyPath = Registry.LocalMachine.CreateSubKey( subKeyPath );
                    if ( netSecurityKeyPath == null )
                    {
                        throw new Exception( "Registry.LocalMachine.CreateSubKey returned null." );
                    }

                    // Both values are written as DWORD 1, with the string converted to its number.
                    netSecurityKeyPath.SetValue( "SystemDefaultTlsVersions", "00000001", RegistryValueKind.DWord ); //  SystemDefaultTlsVersions:         00000001 (1)
                    netSecurityKeyPath.SetValue( "SchUseStrongCrypto", "00000001", RegistryValueKind.DWord );       //  SchUseStrongCrypto:               00000001 (1)
                }
                catch ( Exception exc )
                {
                    Log.LogError( "Plate Reader", string.Format( "Could not configure default TLS and Strong Crypto for the specified .Net framework ({0}).", subKeyPath ), exc );
                }
                finally
                {
                    netSecurityKeyPath?.Dispose();
                }
            }
        }

        /// <summary>
        /// Possible values for protocol security.
        /// </summary>
        internal enum Protocols
        {
            /// <summary>
            /// The members after Pct1 count upward from 0: Ssl2 is 1, Ssl3 is 2, Tls10 is 3 and
            /// Tls11 is 4.
            /// </summary>
            Pct1 = 0,
            Ssl2,
            Ssl3,
            Tls10, // Transport Layer Security
            Tls11, // Transport Layer Security
        }
    }
}
