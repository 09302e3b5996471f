/*
 * Acts as a WCF client for a WS-Trust February 2005 issue contract. ClientBase builds the channel
 * from the given binding and address, and the Begin/End pair passes raw messages to it unchanged.
 */
using System;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Qualeto.Connector.SharePoint.Helpers;
using Qualeto.Connector.SharePoint.Interfaces;
using Qualeto.Connector.SharePoint.SharePointApi;
using Qualeto.Connector.SharePoint.WebRequestUtils;
using Microsoft.IdentityModel.Protocols.WSTrust;
using Microsoft.IdentityModel.Protocols.WSTrust.Bindings;
using Microsoft.IdentityModel.Tokens;

namespace Qualeto.Connector.SharePoint.SharePointApi
{
    public class WsTrustFeb2005ContractClient : ClientBase<IWsTrustFeb2005Contract>, IWsTrustFeb2005Contract
    {
        public WsTrustFeb2005ContractClient(Binding binding, EndpointAddress remoteAddress) : base(binding,
            remoteAddress)
        {
        }

        public IAsyncResult BeginIssue(Message request, AsyncCallback callback, object state)
        {
            return Channel.BeginIssue(request, callback, state);
        }

        /// <summary>
        /// Must get the IAsyncResult that BeginIssue returned on this client, and returns the reply
        /// message.
        /// </summary>
        public Message EndIssue(IAsyncResult asyncResult)
        {
            return Channel.EndIssue(asyncResult);
        }
    }
}
