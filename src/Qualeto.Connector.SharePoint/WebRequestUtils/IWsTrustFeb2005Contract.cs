/*
 * WCF contract for the WS-Trust February 2005 Issue call. It takes and returns raw SOAP messages.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Qualeto.Connector.SharePoint.WebRequestUtils
{
    /// <summary>The WS-Trust February 2005 Issue operation of a security token service.</summary>
    [ServiceContract]
    public interface IWsTrustFeb2005Contract
    {
        /// <summary>
        /// With AsyncPattern, BeginIssue and EndIssue form one operation.
        /// </summary>
        [OperationContract(AsyncPattern = true, Action = "http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue",
            ReplyAction = "http://schemas.xmlsoap.org/ws/2005/02/trust/RSTR/Issue")]
        IAsyncResult BeginIssue(Message request, AsyncCallback callback, object state);

        Message EndIssue(IAsyncResult asyncResult);
    }
}
