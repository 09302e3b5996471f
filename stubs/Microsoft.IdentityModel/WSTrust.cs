// Stand-in for WIF 3.5 (Microsoft.IdentityModel): the WS-Trust February 2005 request the SharePoint Online
// claims login sends, its serializer, and the user-name binding. Built here, not run: it needs Microsoft's STS.
using System.ServiceModel;
using System.Xml;

namespace Microsoft.IdentityModel.Tokens
{
    public static class SecurityTokenTypes
    {
        public const string Saml11TokenProfile11 = "urn:oasis:names:tc:SAML:1.0:assertion";
    }
}

namespace Microsoft.IdentityModel.Protocols.WSTrust
{
    public static class RequestTypes
    {
        public const string Issue = "http://schemas.xmlsoap.org/ws/2005/02/trust/Issue";
    }

    public static class KeyTypes
    {
        public const string Bearer = "http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey";
    }

    public class RequestSecurityToken
    {
        public RequestSecurityToken(string requestType)
        {
            RequestType = requestType;
        }

        public string RequestType { get; }
        public EndpointAddress AppliesTo { get; set; }
        public string KeyType { get; set; }
        public string TokenType { get; set; }
    }

    public class WSTrustSerializationContext
    {
    }

    public abstract class WSTrustRequestSerializer
    {
        public abstract void WriteXml(RequestSecurityToken requestSecurityToken, XmlWriter writer, WSTrustSerializationContext context);
    }

    /// <summary>Writes a RequestSecurityToken in the WS-Trust February 2005 namespace.</summary>
    public class WSTrustFeb2005RequestSerializer : WSTrustRequestSerializer
    {
        private const string Trust = "http://schemas.xmlsoap.org/ws/2005/02/trust";
        private const string Policy = "http://schemas.xmlsoap.org/ws/2004/09/policy";
        private const string Addressing = "http://www.w3.org/2005/08/addressing";

        /// <summary>
        /// The context argument is ignored, and only AppliesTo, KeyType, TokenType and RequestType
        /// are written. WIF's serializer covers every member of the request.
        /// </summary>
        public override void WriteXml(RequestSecurityToken requestSecurityToken, XmlWriter writer, WSTrustSerializationContext context)
        {
            writer.WriteStartElement("t", "RequestSecurityToken", Trust);
            if (requestSecurityToken.AppliesTo != null)
            {
                writer.WriteStartElement("wsp", "AppliesTo", Policy);
                writer.WriteStartElement("a", "EndpointReference", Addressing);
                writer.WriteElementString("a", "Address", Addressing, requestSecurityToken.AppliesTo.Uri.AbsoluteUri);
                writer.WriteEndElement();
                writer.WriteEndElement();
            }
            if (requestSecurityToken.KeyType != null)
                writer.WriteElementString("t", "KeyType", Trust, requestSecurityToken.KeyType);
            if (requestSecurityToken.TokenType != null)
                writer.WriteElementString("t", "TokenType", Trust, requestSecurityToken.TokenType);
            writer.WriteElementString("t", "RequestType", Trust, requestSecurityToken.RequestType);
            writer.WriteEndElement();
        }
    }
}

namespace Microsoft.IdentityModel.Protocols.WSTrust.Bindings
{
    /// <summary>A binding that signs the request with a user name and password over HTTPS.</summary>
    public class UserNameWSTrustBinding : WSHttpBinding
    {
        public UserNameWSTrustBinding(SecurityMode securityMode) : base(securityMode)
        {
            Security.Message.ClientCredentialType = MessageCredentialType.UserName;
            Security.Message.EstablishSecurityContext = false;
        }
    }
}
