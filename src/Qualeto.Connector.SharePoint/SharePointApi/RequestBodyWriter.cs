/*
 * Turns a WS-Trust request security token into the body of a WCF message, so that a token request
 * can be sent as a raw Message. The serializer and token are stored at construction, and the token
 * is written out whenever the message body is written.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Xml;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Connector.SharePoint.Properties;
using Qualeto.Connector.SharePoint.SharePointApi;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityModel.Tokens;

namespace Qualeto.Connector.SharePoint.SharePointApi
{
    internal class RequestBodyWriter : BodyWriter
    {
        private readonly RequestSecurityToken _rst;
        private readonly WSTrustRequestSerializer _serializer;

        /// <summary>
        /// Passing false to the base declares the body as not buffered.
        /// </summary>
        public RequestBodyWriter(WSTrustRequestSerializer serializer, RequestSecurityToken rst)
            : base(false)
        {
            // Only the serializer is checked, because OnWriteBodyContents always calls it.
            if (serializer == null) throw new ArgumentNullException("serializer");
            _serializer = serializer;
            _rst = rst;
        }

        protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
        {
            // A fresh serialization context is created for each write, so no state is kept between
            // writes.
            _serializer.WriteXml(_rst, writer, new WSTrustSerializationContext());
        }
    }
}
