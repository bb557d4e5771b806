using System.ServiceModel.Channels;
using Lantedor.Communication;
using Xunit;

namespace Core.Tests
{
    public class WcfTests
    {
        [Fact]
        public void SecureMessageCrossesAsWcfMessageWithItsSecurityAction()
        {
            var request = new OpenSessionRequest { RsaPublicKey = "<RSAKeyValue/>" };

            var message = MessageConverter<OpenSessionRequest>.Instance.ConvertToBasicMessage(request, MessageVersion.Soap11);
            var copy = MessageXmlSerializer.ConvertFromXml(MessageXmlSerializer.ConvertToXml(message), MessageVersion.Soap11);

            Assert.Equal("LantedorOpenSessionRequestAction", copy.GetSecurityActionName());
            var typed = MessageConverter<OpenSessionRequest>.Instance.ConvertToTypedMessage(copy);
            Assert.Equal("<RSAKeyValue/>", typed.RsaPublicKey);
        }
    }
}
