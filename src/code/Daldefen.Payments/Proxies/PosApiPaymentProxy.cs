using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using RestSharp;
using Daldefen.Common;
using Daldefen.Common.Enums;
using Daldefen.Domain.Exceptions;
using Daldefen.Domain.Model;
using Daldefen.Domain.Model.Entity;
using Daldefen.Domain.Security;
using Daldefen.Payments.Interfaces;
using ResponseStatus = Daldefen.Common.Enums.ResponseStatus;

namespace Daldefen.Payments.Proxies
{
    /// <summary>
    /// REST client for the POS API, scoped to one merchant site. Every request carries SiteId,
    /// PosKey and Signature headers, and API errors come back as exceptions rather than return
    /// values.
    /// </summary>
    public class PosApiPaymentProxy : IPaymentProxy
    {
        /// <summary>
        /// Merchant Site Instance
        /// Encapsulates important information on a provisioned merchant site
        /// </summary>
        private readonly MerchantSite _merchantSite;

        /// <summary>
        /// Rest Client Instance
        /// 
        /// RestClient wraps around the API Base Url from Settings
        /// </summary>
        internal IRestClient RestClient;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="merchantId"></param>
        /// <param name="siteId"></param>
        /// <param name="posKey"></param>
        /// <param name="posSecret"></param>
        /// <param name="restClient"></param>
        public PosApiPaymentProxy(long merchantId, long siteId, Guid posKey, Guid posSecret, IRestClient restClient = null)
        {
            // Only zero is rejected here; negative ids reach the request path unchanged.
            Guard.ArgumentNotZero(merchantId, "Merchant Id");
            Guard.ArgumentNotZero(siteId, "Site Id");
            Guard.ArgumentNotGuidEmpty(posKey, "POS Key");
            Guard.ArgumentNotGuidEmpty(posSecret, "POS Secret");

            _merchantSite = new MerchantSite
            {
                Id = siteId,
                MerchantId = merchantId,
                Key = posKey,
                Secret = posSecret
            };

            // One RestClient per proxy. The resources below are relative to Settings.ApiBaseUrl.
            RestClient = restClient ?? new RestClient(Settings.ApiBaseUrl);
        }

        /// <summary>
        /// Get Payment Notifications
        /// </summary>
        /// <returns></returns>
        public List<PaymentNotification> GetPaymentNotifications()
        {
            // Without dates, the server decides which notifications to return.
            var resource = $"merchants/{_merchantSite.MerchantId}/sites/{_merchantSite.Id}/PaymentNotifications";
            return ExecuteSignedRequest<PaymentNotification>(Method.GET, resource, null);
        }

        /// <summary>
        /// Get Payment Notifications
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        public List<PaymentNotification> GetPaymentNotifications(DateTime startDate, DateTime endDate)
        {
            Guard.ArgumentNotNull(startDate, "Payment confirmation from date");
            Guard.ArgumentNotNull(endDate, "Payment confirmation end date");

            // The invariant culture gives the same format on any machine locale. The string has no
            // time-zone marker, and the polling job passes UTC times.
            var resource = $"merchants/{_merchantSite.MerchantId}/sites/{_merchantSite.Id}/PaymentNotifications?startDate={startDate.ToString(CultureInfo.InvariantCulture)}&endDate={endDate.ToString(CultureInfo.InvariantCulture)}";
            return ExecuteSignedRequest<PaymentNotification>(Method.GET, resource, null);
        }

        /// <summary>
        /// Get Payment By Payment Id
        /// </summary>
        /// <param name="paymentId"></param>
        /// <returns></returns>
        public Payment GetPaymentById(long paymentId)
        {
            // Ids of zero or less are rejected before any request is sent.
            Guard.ArgumentNotLessThanOrEqualToZero(paymentId, "Payment Id");

            // Uri
            var resource = $"merchants/{_merchantSite.MerchantId}/sites/{_merchantSite.Id}/payments/{paymentId}";

            // Get
            var payments = ExecuteSignedRequest<Payment>(Method.GET, resource, null);

            // There should be one or no entries in the list.
            return payments.Count == 0 ? null : payments[0];
        }

        /// <summary>
        /// Get Payment By Pos Reference
        /// </summary>
        /// <param name="posReference"></param>
        /// <returns></returns>
        public Payment GetPaymentByPosReference(string posReference)
        {
            // Null or empty references are rejected; the value goes into the query string as
            // given.
            Guard.ArgumentNotNullOrEmpty(posReference, "POS Reference");
            
            // Uri
	    var resource = $"merchants/{_merchantSite.MerchantId}/sites/{_merchantSite.Id}/payments?posreference={posReference}";

            // Get
            var payments = ExecuteSignedRequest<Payment>(Method.GET, resource, null);

            // There should be one or no entries in the list.
            return payments.Count == 0 ? null : payments[0];
        }

        /// <summary>
        /// Gets the payments by merchant pos order id.
        /// </summary>
        /// <param name="merchantOrderId">The merchant order identifier.</param>
        /// <returns></returns>
        public List<Payment> GetPaymentsByMerchantOrderId(string merchantOrderId)
        {
            Guard.ArgumentNotNullOrEmpty(merchantOrderId, "merchantOrderId");

            // Uri
            var resource = $"merchants/{_merchantSite.MerchantId}/sites/{_merchantSite.Id}/payments?merchantOrderId={merchantOrderId}";

            // Get
            var payments = ExecuteSignedRequest<Payment>(Method.GET, resource, null);

            // Returns null rather than an empty list when nothing matches, so callers must check
            // for null.
            return payments.Count == 0 ? null : payments;
        }

        /// <summary>
        /// Confirm Payment Notification
        /// </summary>
        /// <param name="paymentConfirmation"></param>
        /// <returns></returns>
        public bool ConfirmPaymentNotification(PaymentConfirmation paymentConfirmation)
        {
            Guard.ArgumentNotNull(paymentConfirmation, "Payment Confirmation");

            // Uri
            var resource = $"merchants/{_merchantSite.MerchantId}/sites/{_merchantSite.Id}/paymentconfirmations";
            // The API takes a list of confirmations and answers with a list of booleans. Only the
            // first answer is used, and an empty answer counts as not confirmed.
            var result = ExecuteSignedRequest<bool>(Method.POST, resource, new List<PaymentConfirmation>{ paymentConfirmation });

            return result.Count == 0 ? false : result[0];
        }

        /// <summary>
        /// Execute Signed Api Request
        /// </summary>
        /// <param name="method"></param>
        /// <param name="resource"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private List<TResponse> ExecuteSignedRequest<TResponse>(Method method, string resource, object body) where TResponse : new()
        {

            // We do not always want these properties in the return type
            var request = CreateRestRequest(method, resource, body);
            // Failures are checked in two layers: first the HTTP status, then the API's own
            // StatusId inside the body.
            var fullResponse = RestClient.Execute<BaseApiResponse<TResponse>>(request);

            // There should always be a response. TimeOuts need to be handled on application level.
            if (HttpStatusCodeIsFailure((int)fullResponse.StatusCode))
                ThrowApiException(ResponseStatus.Error, fullResponse.ErrorMessage);

            // If our  Api came back with an error code as part of its response.
            if (fullResponse.Data.StatusId != ResponseStatus.Success)
                ThrowApiException(fullResponse.Data.StatusId, fullResponse.Data.Message);

            // We only return Data...
            return fullResponse.Data.Data;
        }

        /// <summary>
        /// Execute Signed Api Request
        /// </summary>
        /// <param name="method"></param>
        /// <param name="resource"></param>
        /// <param name="body"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private Task<List<TResponse>> ExecuteSignedRequestAsync<TResponse>(Method method, string resource, object body) where TResponse : new()
        {
            return Task.Factory.StartNew(() => ExecuteSignedRequest<TResponse>(method , resource, body));
        }

        /// <summary>
        /// Http Status Code Is Failure
        /// </summary>
        /// <param name="code"></param>
        /// <returns></returns>
        private bool HttpStatusCodeIsFailure(int code)
        {
            // 4xx and 5xx count as failures; 1xx to 3xx, redirects included, go on to the body
            // check.
            return code >= 400;
        }

        /// <summary>
        /// Create Rest Request from App Settings
        /// </summary>
        /// <param name="resource"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        internal IRestRequest CreateRestRequest(Method method, string resource, object body)
        {
            var restRequest = new RestRequest(resource, method);
            restRequest.AddHeader("SiteId", _merchantSite.Id.ToString());
            restRequest.AddHeader("PosKey", _merchantSite.Key.ToString());
            // The signature is built from the key and secret only, not from the resource or the
            // body.
            restRequest.AddHeader("Signature", PosApiSignature.CreateSignature(_merchantSite.Key.ToString(), _merchantSite.Secret.ToString()));

            // Only POST, PUT allow for bodies in the request
            if (method == Method.POST || method == Method.PUT)
            {
                // Only POST and PUT get a JSON body; for other methods the body argument is
                // ignored even when it is not null.
                restRequest.RequestFormat = DataFormat.Json;
                restRequest.AddBody(body);
            }

            return restRequest;
        }

        /// <summary>
        /// Throw API Exception
        /// </summary>
        /// <param name="apiResponse"></param>
        /// <param name="message"></param>
        private void ThrowApiException(ResponseStatus apiResponse, string message)
        {
            // A StatusId other than Error or LimitReached does not throw, and the caller then
            // returns Data as received.
            switch (apiResponse)
            {
                case ResponseStatus.Error:
                    // Error covers both HTTP failures and API-level errors. The message may be
                    // null or empty.
                    throw new Exception(message);

                case ResponseStatus.LimitReached:
                    // Mapped to the auth limit exception so callers can tell throttling apart from
                    // other failures.
                    throw new PosApiAuthException(DaldefenErrorReasonType.ApiAuthLimitExceeded, DaldefenDetailedErrorReasonType.ApiAuthLimitExceeded);
            }
        }
    }
}
