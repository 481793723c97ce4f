/*
 * Carries one received payment to handlers of the transport's and the service's PaymentReceived
 * events.
 */
using System;
using Daldefen.Domain.Model.Entity;

namespace Daldefen.Payments.Models
{
    public class PaymentEventArgs : EventArgs
    {
        /// <summary>
        /// Payment Instance
        /// </summary>
        public Payment Payment { get; set; }        
    }
}
