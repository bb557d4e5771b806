/*
 * Holds three configurable file paths: password, HA1 and JWT key.
 */
namespace SharpPortal
{
    public class AppSettings
    {
        public string PasswordPath { get; set; }
        public string HA1Path { get; set; }
        public string JWTKeyPath { get; set; }
    }
}
