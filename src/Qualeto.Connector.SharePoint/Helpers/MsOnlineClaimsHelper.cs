/*
 * Caches the sign-in cookies for one site and hands them to each outgoing client request. The
 * request hook asks GetCookies for a container. GetCookies reuses the cached container for an
 * hour; otherwise it calls RequestToken, which fetches a SAML token over WS-Trust with the stored
 * user name and password, posts that token to the site's sign-in page and keeps the cookies from
 * the response. The cache and its expiry are instance fields, so one helper serves one user and
 * one site root.
 */
using System;
using System.IO;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml.Linq;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityModel.Tokens;
using Microsoft.SharePoint.Client;
using Qualeto.Connector.SharePoint.SharePointApi;

namespace Qualeto.Connector.SharePoint.Helpers
{
    /// <summary>
    /// Signs in to SharePoint Online with a user name and password (claims): asks Microsoft's security token
    /// service for a token for the site, posts it to the site's sign-in page, and adds the cookies it returns
    /// (FedAuth, rtFa) to every request of the client context.
    /// </summary>
    public class MsOnlineClaimsHelper
    {
        private const string StsUrl = "https://login.microsoftonline.com/extSTS.srf";
        private const string SignInPage = "/_forms/default.aspx?wa=wsignin1.0";
        private static readonly XNamespace Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        private readonly string _userName;
        private readonly string _password;
        private readonly Uri _siteRoot;
        /// <summary>
        /// Null until the first sign-in succeeds; it is checked together with _expires, which is
        /// set only after the cookies are stored.
        /// </summary>
        private CookieContainer _cookies;
        private DateTime _expires;

        public MsOnlineClaimsHelper(string userName, string password, string url)
        {
            _userName = userName;
            _password = password;
            _siteRoot = new Uri(CommonFunctions.GetUrlRoot(url));
        }

        /// <summary>
        /// While the cache is valid, every request gets the same container, so a sign-in happens
        /// inside this handler only when the cache is empty or expired.
        /// </summary>
        public void ClientContextExecutingWebRequest(object sender, WebRequestEventArgs e)
        {
            e.WebRequestExecutor.WebRequest.CookieContainer = GetCookies();
        }

        private CookieContainer GetCookies()
        {
            // Example: cookies fetched at 10:00 UTC serve every request until 11:00, and the next
            // request after that signs in again.
            if (_cookies != null && DateTime.UtcNow < _expires)
                return _cookies;

            var token = Encoding.UTF8.GetBytes(RequestToken());
            var request = (HttpWebRequest)WebRequest.Create(new Uri(_siteRoot, SignInPage));
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            // HttpWebResponse.Cookies is filled only when the request has a CookieContainer, so an
            // empty one is attached here.
            request.CookieContainer = new CookieContainer();
            // Without this, the sign-in page's redirect would be followed and the cookies would be
            // read from the final page's response instead.
            request.AllowAutoRedirect = false;
            using (var stream = request.GetRequestStream())
                stream.Write(token, 0, token.Length);
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                _cookies = new CookieContainer();
                _cookies.Add(response.Cookies);
            }
            // Reached only when a response arrived; if signing in throws, the old expiry stays and
            // the next request tries again.
            _expires = DateTime.UtcNow.AddHours(1);
            return _cookies;
        }

        /// <summary>The binary security token the service issues for the site.</summary>
        private string RequestToken()
        {
            // Asks for a bearer SAML 1.1 token scoped to the site root, the site whose sign-in
            // page receives it.
            var rst = new RequestSecurityToken(RequestTypes.Issue)
            {
                AppliesTo = new EndpointAddress(_siteRoot.AbsoluteUri),
                KeyType = KeyTypes.Bearer,
                TokenType = SecurityTokenTypes.Saml11TokenProfile11
            };
            var binding = new UserNameWSTrustBinding(SecurityMode.TransportWithMessageCredential);
            using (var client = new WsTrustFeb2005ContractClient(binding, new EndpointAddress(StsUrl)))
            {
                client.ClientCredentials.UserName.UserName = _userName;
                client.ClientCredentials.UserName.Password = _password;
                var request = Message.CreateMessage(MessageVersion.Default, "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue",
                    new RequestBodyWriter(new WSTrustFeb2005RequestSerializer(), rst));
                // The Begin/End pair is called back to back, so this call blocks until the service
                // replies.
                var response = client.EndIssue(client.BeginIssue(request, null, null));
                using (var reader = response.GetReaderAtBodyContents())
                {
                    // Only the first BinarySecurityToken element in the WS-Security namespace is
                    // returned, because the loop exits on it.
                    var token = XElement.Load(reader).Descendants(Wsse + "BinarySecurityToken");
                    foreach (var element in token)
                        return element.Value;
                }
            }
            // Reached when the reply holds no such element.
            throw new InvalidDataException("The security token service returned no token.");
        }
    }
}
