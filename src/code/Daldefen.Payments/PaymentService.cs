using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Daldefen.Common;
using Daldefen.Common.Enums;
using Daldefen.Domain.Model.Entity;
using Daldefen.Payments.Interfaces;
using Daldefen.Payments.Models;
using Daldefen.Payments.PaymentTransports;
using Daldefen.Payments.Proxies;

namespace Daldefen.Payments
{
    /// <summary>
    /// Turns transport events into a single-consumer queue. Payments are deduplicated by Id,
    /// optionally confirmed against the API, then raised again through PaymentReceived one at a
    /// time on a background task.
    /// </summary>
    public class PaymentService
    {
        /// <summary>
        /// Payment Queue
        /// </summary>
        private readonly ConcurrentQueue<Payment> _paymentQueue = new ConcurrentQueue<Payment>();

        /// <summary>
        /// Locking Object
        /// </summary>
        private readonly object _syncLock = new object();

        /// <summary>
        /// Is Initialized?
        /// </summary>
        private bool _isInitialized;

        /// <summary>
        /// Payment Proxy
        /// </summary>
        internal IPaymentProxy _paymentProxy;

        /// <summary>
        /// Defines whether received payments should be automatically confirmed.
        /// </summary>
        public bool AutoConfirm { get; set; } = true;

        /// <summary>
        /// Merchant Site
        /// Contains information about the Merchant and Merchant Site as provisioned by Daldefen
        /// </summary>
        public MerchantSite MerchantSiteDetails { get; }

        /// <summary>
        /// Payment Transport
        /// </summary>
        private IPaymentTransport _transport;
        public IPaymentTransport Transport
        {
            get { return this._transport; }
            set { this._transport = value; }
        }

        /// <summary>
        /// Payment Event Handler (Event is raised when payment is received)
        /// </summary>
        public event EventHandler<PaymentEventArgs> PaymentReceived;

        /// <summary>
        /// Constructor. Use defaults for transport and proxy.
        /// Default Transport = PollingPaymentTransport()
        /// Default Proxy = PosApiPaymentProxy()
        /// </summary>
        public PaymentService() : this(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret, null, null)
        {
        }

        /// <summary>
        /// Constructor. Use defaults for proxy.
        /// Default Proxy = PosApiPaymentProxy()
        /// </summary>
        /// <param name="transport"></param>
        public PaymentService(IPaymentTransport transport) : this(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret, transport, null)
        {
            // The chained constructor runs first, so by the time a null transport is rejected
            // here, the default proxy and polling transport have already been built.
            Guard.ArgumentNotNull(transport, "Payment Transport");
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="merchantId"></param>
        /// <param name="siteId"></param>
        /// <param name="posKey"></param>
        /// <param name="posSecret"></param>
        /// <param name="transport"></param>
        /// <param name="paymentProxy"></param>
        public PaymentService(long merchantId, long siteId, Guid posKey, Guid posSecret, IPaymentTransport transport, IPaymentProxy paymentProxy)
        {
            // Zero ids and empty GUIDs are rejected here. Negative ids pass this check, though the
            // polling transport's Initialize rejects them later.
            Guard.ArgumentNotZero(merchantId, "Merchant Id");
            Guard.ArgumentNotZero(siteId, "Site Id");
            Guard.ArgumentNotGuidEmpty(posKey, "POS Key");
            Guard.ArgumentNotGuidEmpty(posSecret, "POS Secret");

            MerchantSiteDetails = new MerchantSite
            {
                Id = siteId,
                MerchantId = merchantId,
                Key = posKey,
                Secret = posSecret
            };

            // The default proxy uses the same credentials as MerchantSiteDetails, so confirmations
            // and the transport's own default proxy address the same site.
            _paymentProxy = paymentProxy ?? new PosApiPaymentProxy(MerchantSiteDetails.MerchantId,  MerchantSiteDetails.Id, MerchantSiteDetails.Key, MerchantSiteDetails.Secret);
            Transport = transport ?? new PollingPaymentTransport();
        }

        /// <summary>
        /// Internally Initializes Transport and Start Processing Queue
        /// </summary>
        private void InitializeInternally()
        {
            // Repeat calls return early, so the handler is attached and the consumer task is
            // started only once.
            if (_isInitialized == true)
                return;

            // Register for Receive event (on payment transport) and add to the queue
            Transport.PaymentReceived += (sender, args) =>
            {

                // Runs on the transport's thread; for the polling transport that is the Quartz
                // worker. The lock pairs with the consumer's Monitor.Wait so that Pulse can wake
                // it.
                lock (_syncLock)
                {
                    // A payment still queued from an earlier poll is not added twice. Once it has
                    // been dequeued, the same Id can be queued again by a later event.
                    var paymentAlreadyInQueue = _paymentQueue.Any(x => x.Id == args.Payment.Id);

                    if (paymentAlreadyInQueue == true)
                        return;

                    _paymentQueue.Enqueue(args.Payment);

                    // Pulse must be called while holding the lock. It wakes the consumer if it is
                    // waiting on an empty queue.
                    Monitor.Pulse(_syncLock);
                }
            };

            // Initialize Payment Transport
            Transport.Initialize(MerchantSiteDetails.MerchantId, MerchantSiteDetails.Id, MerchantSiteDetails.Key, MerchantSiteDetails.Secret);

            // Start Processing Payment Queue
            StartProcessingQueue();

            // Is Initialized
            _isInitialized = true;
        }

        /// <summary>
        /// Start Processing Queue
        /// </summary>
        private void StartProcessingQueue()
        {
            // Long-lived loop on a pool task; nothing in this class stops or awaits it.
            Task.Factory.StartNew(ProcessQueue);
        }

        /// <summary>
        /// Process Queue
        /// </summary>
        private void ProcessQueue()
        {
            // This Thread should never die. It will wait forever on the signal.
            while (true)
            {

                // Lock Object will lock all other threads out while processing and event firing
                lock (_syncLock)
                {
                    // Wait releases the lock so the handler can enqueue, and reacquires it before
                    // returning.
                    if (_paymentQueue.IsEmpty == true)
                        Monitor.Wait(_syncLock);

                    Payment payment;
                    // The payment is removed only after the confirmation outcome is known, on both
                    // the failure and the success path.
                    _paymentQueue.TryPeek(out payment);

                    // Confirm
                    try
                    {
                        // A false result and any exception, including one from a null payment,
                        // both take the drop path below. With AutoConfirm off, no confirmation is
                        // made and the payment goes straight to PaymentReceived.
                        if (AutoConfirm && !ConfirmPayment(payment.Id, GetPaymentConfirmationStatus(payment.ReceiptStatus)))
                            throw new Exception("Payment could not be confirmed.");
                    }
                    catch (Exception)
                    {
                        // Not confirmed: drop it, the transport receives it again while it waits for confirmation
                        _paymentQueue.TryDequeue(out payment);
                        // Skips PaymentReceived, so with AutoConfirm on, subscribers only see
                        // payments whose confirmation returned true.
                        continue;
                    }

                    // Dequeue
                    _paymentQueue.TryDequeue(out payment);
                    // Send Event
                    PaymentReceived?.Invoke(this, new PaymentEventArgs { Payment = payment });
                }
            }
        }

        /// <summary>
        /// Listen for Payments
        /// 
        /// Note: Should be called first in Application before trying to do anything with payment.
        /// </summary>
        public void ListenForPayments()
        {
            // Must be called before payments flow; the constructors do not start the transport.
            InitializeInternally();
        }

        /// <summary>
        /// Get Payment By Payment Id
        /// </summary>
        /// <param name="paymentId"></param>
        /// <returns></returns>
        public Payment GetPaymentById(long paymentId)
        {
            return _paymentProxy.GetPaymentById(paymentId);
        }

        /// <summary>
        /// Get Payment By Pos Reference
        /// </summary>
        /// <param name="posReference"></param>
        /// <returns></returns>
        public Payment GetPaymentByPosReference(string posReference)
        {
            return _paymentProxy.GetPaymentByPosReference(posReference);
        }

        /// <summary>
        /// Gets the payments by merchant pos order id.
        /// </summary>
        /// <param name="merchantOrderId">The merchant order identifier.</param>
        /// <returns></returns>
        public List<Payment> GetPaymentsByMerchantOrderId(string merchantOrderId)
        {
            return _paymentProxy.GetPaymentsByMerchantOrderId(merchantOrderId);
        }

        /// <summary>
        /// Confirm Payment
        /// </summary>
        /// <param name="paymentId"></param>
        /// <param name="status"></param>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool ConfirmPayment(long paymentId, PaymentConfirmationStatus status, string message = "")
        {
            // Ids of zero or less are rejected before any request is sent.
            Guard.ArgumentNotLessThanOrEqualToZero(paymentId, "Payment Id");

            // Fetching first makes an unknown id fail locally with a null-instance error instead
            // of posting a confirmation. It costs one extra API call per confirmation.
            var payment = _paymentProxy.GetPaymentById(paymentId);
            Guard.InstanceNotNull(payment, "Daldefen Payment");

            // Returns the API's boolean. The queue loop treats false the same as an exception.
            return _paymentProxy.ConfirmPaymentNotification(new PaymentConfirmation{
                PaymentId = payment.Id,
                Status = status,
                Message = message
            });
        }

        /// <summary>
        /// Map Receipt To Confirmation Status
        /// </summary>
        /// <param name="paymentStatus"></param>
        /// <returns></returns>
        private PaymentConfirmationStatus GetPaymentConfirmationStatus(ReceiptStatus paymentStatus)
        {
            // Every receipt status maps to Success; the argument is not read.
            return PaymentConfirmationStatus.Success;
        }
    }
}
