using System;
using Daldefen.Payments.Models;

namespace Daldefen.Payments.Interfaces
{
    /// <summary>
    /// Source of incoming payments. PaymentService subscribes to PaymentReceived before calling
    /// Initialize. The event may fire for the same payment more than once, and the service drops
    /// any duplicate still in its queue.
    /// </summary>
    public interface IPaymentTransport : IDisposable
    {
        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="merchantId">Merchant Id (Provided by Daldefen)</param>
        /// <param name="siteId">Site Id (Provided by Daldefen)</param>
        /// <param name="posKey">Key is unencrypted secret</param>
        /// <param name="posSecret">Secret is used for non-repudiation</param>
        void Initialize(long merchantId, long siteId, Guid posKey, Guid posSecret);

        /// <summary>
        /// Payment Received Eventhandler
        /// </summary>
        event EventHandler<PaymentEventArgs> PaymentReceived;

        /// <summary>
        /// Gets or sets the date threshold.
        /// </summary>
        /// <value>
        /// The date threshold.
        /// </value>
        TimeSpan DateThreshold { get; set; }
    }
}
