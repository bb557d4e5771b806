using System.Net.Http;
using System.Text;
using Lantedor.LicensePlateManagement.Protocol.Common.Extensions;
using Lantedor.LicensePlateManagement.Protocol.Common.Security;
using Xunit;

namespace LpmCommon.Tests
{
    public class ProtocolCommonTests
    {
        [Fact]
        public void Encrypted_header_round_trips_and_fails_with_another_key()
        {
            ICryptography cryptography = new Cryptography();
            byte[] key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
            Assert.True(cryptography.TryGetInitializationVector(out byte[] iv));

            var request = new HttpRequestMessage(HttpMethod.Get, "http://localhost/");
            Assert.False(request.AddEncryptedHeader(cryptography, new ValidationMessage(), key, iv).Failed);
            request.AddInitializationVectorHeader(iv);

            Assert.False(request.TryGetEncryptedHeader(out byte[] payload).Failed);
            Assert.False(request.TryGetInitializationVectorHeader(out byte[] receivedIv).Failed);
            Assert.True(cryptography.TryDecryptMessage(payload, key, receivedIv, out string message));
            Assert.False(new ValidationMessage().TryDeserialize(message, out ValidationMessage validationMessage).Failed);
            Assert.True((System.DateTime.UtcNow - validationMessage.Timestamp).TotalMinutes < 1);

            byte[] otherKey = Encoding.ASCII.GetBytes("fedcba9876543210fedcba9876543210");
            Assert.False(cryptography.TryDecryptMessage(payload, otherKey, receivedIv, out string wrong) && wrong == message);
        }

        [Fact]
        public async System.Threading.Tasks.Task A_request_body_without_a_content_type_is_encrypted()
        {
            ICryptography cryptography = new Cryptography();
            byte[] key = Encoding.ASCII.GetBytes("0123456789abcdef0123456789abcdef");
            Assert.True(cryptography.TryGetInitializationVector(out byte[] iv));
            var request = new HttpRequestMessage(HttpMethod.Post, "http://localhost/") { Content = new ByteArrayContent(Encoding.UTF8.GetBytes("{\"Plate\":\"ABC123\"}")) };

            Assert.False((await request.EncryptBodyAsync(cryptography, key, iv)).Failed);
            Assert.Null(request.Content.Headers.ContentType);
        }

        [Fact]
        public void A_response_payload_header_that_is_not_base64_fails()
        {
            var response = new HttpResponseMessage(System.Net.HttpStatusCode.OK);
            response.Headers.Add("Payload", "not base64!");

            Assert.True(response.TryGetEncryptedHeader(out byte[] payload).Failed);
        }
    }
}
