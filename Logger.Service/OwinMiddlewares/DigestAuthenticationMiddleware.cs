using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Owin;
using Sharp.Hal.Emulator;

namespace Lantedor.LicensePlateManagement.OwinMiddlewares
{
    /// <summary>
    /// HTTP Digest authentication (RFC 2617, MD5, qop "auth" or none) against the HA1 file of
    /// Files.HA1Path, whose lines are "username:realm:HA1" with HA1 = MD5(username:realm:password).
    /// A request whose Digest answer matches sets the request user; a 401 answer carries the Digest
    /// challenge of the file's realm with a nonce this process issued.
    /// </summary>
    public class DigestAuthenticationMiddleware : OwinMiddleware
    {
        private static readonly byte[] s_nonceKey = CreateNonceKey();

        public DigestAuthenticationMiddleware(OwinMiddleware next)
            : base(next)
        {
        }

        public override Task Invoke(IOwinContext context)
        {
            var entries = ReadHa1File();
            if (entries.Count == 0)
            {
                return Next.Invoke(context);
            }

            var header = context.Request.Headers.Get("Authorization");
            if (context.Request.User?.Identity?.IsAuthenticated != true
                && !string.IsNullOrEmpty(header) && header.StartsWith("Digest ", StringComparison.OrdinalIgnoreCase))
            {
                var values = ParseHeader(header.Substring("Digest ".Length));
                if (IsValid(values, context.Request.Method, entries))
                {
                    context.Request.User = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, values["username"]) }, "Digest"));
                }
            }

            context.Response.OnSendingHeaders(state =>
            {
                var response = (IOwinResponse)state;
                if (response.StatusCode == 401)
                {
                    response.Headers.Append("WWW-Authenticate", $"Digest realm=\"{entries[0].Realm}\", qop=\"auth\", nonce=\"{CreateNonce()}\", algorithm=MD5");
                }
            }, context.Response);

            return Next.Invoke(context);
        }

        private static bool IsValid(IDictionary<string, string> values, string method, IList<Ha1Entry> entries)
        {
            if (!values.TryGetValue("username", out var username) || !values.TryGetValue("realm", out var realm)
                || !values.TryGetValue("nonce", out var nonce) || !values.TryGetValue("uri", out var uri)
                || !values.TryGetValue("response", out var response) || !IsOwnNonce(nonce))
            {
                return false;
            }

            var entry = entries.FirstOrDefault(e => e.Username == username && e.Realm == realm);
            if (entry == null)
            {
                return false;
            }

            var ha2 = Md5($"{method}:{uri}");
            string expected;
            if (values.TryGetValue("qop", out var qop))
            {
                values.TryGetValue("nc", out var nc);
                values.TryGetValue("cnonce", out var cnonce);
                expected = Md5($"{entry.Ha1}:{nonce}:{nc}:{cnonce}:{qop}:{ha2}");
            }
            else
            {
                expected = Md5($"{entry.Ha1}:{nonce}:{ha2}");
            }

            return string.Equals(expected, response, StringComparison.OrdinalIgnoreCase);
        }

        private static IList<Ha1Entry> ReadHa1File()
        {
            var path = HardwareAbstractionFactory.Current.Files.HA1Path;
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return new List<Ha1Entry>();
            }

            return File.ReadAllLines(path)
                .Select(line => line.Trim().Split(':'))
                .Where(parts => parts.Length == 3)
                .Select(parts => new Ha1Entry { Username = parts[0], Realm = parts[1], Ha1 = parts[2] })
                .ToList();
        }

        private static IDictionary<string, string> ParseHeader(string text)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var i = 0;
            while (i < text.Length)
            {
                var equal = text.IndexOf('=', i);
                if (equal < 0)
                {
                    break;
                }

                var name = text.Substring(i, equal - i).Trim(' ', ',');
                string value;
                i = equal + 1;
                if (i < text.Length && text[i] == '"')
                {
                    var end = text.IndexOf('"', i + 1);
                    end = end < 0 ? text.Length : end;
                    value = text.Substring(i + 1, end - i - 1);
                    i = end + 1;
                }
                else
                {
                    var end = text.IndexOf(',', i);
                    end = end < 0 ? text.Length : end;
                    value = text.Substring(i, end - i).Trim();
                    i = end;
                }

                values[name] = value;
                while (i < text.Length && (text[i] == ',' || text[i] == ' '))
                {
                    i++;
                }
            }

            return values;
        }

        private static string CreateNonce()
        {
            var stamp = DateTime.UtcNow.Ticks.ToString();
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(stamp + ":" + Sign(stamp)));
        }

        private static bool IsOwnNonce(string nonce)
        {
            try
            {
                var parts = Encoding.ASCII.GetString(Convert.FromBase64String(nonce)).Split(':');
                return parts.Length == 2 && parts[1] == Sign(parts[0]);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        private static string Sign(string stamp)
        {
            using (var hmac = new HMACSHA256(s_nonceKey))
            {
                return ToHex(hmac.ComputeHash(Encoding.ASCII.GetBytes(stamp)));
            }
        }

        private static byte[] CreateNonceKey()
        {
            var key = new byte[32];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(key);
            }

            return key;
        }

        private static string Md5(string text)
        {
            using (var md5 = MD5.Create())
            {
                return ToHex(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        private static string ToHex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        private sealed class Ha1Entry
        {
            public string Username;
            public string Realm;
            public string Ha1;
        }
    }
}
