using System;
using System.Collections.Generic;
using Daldefen.Common.Enums;
using Daldefen.Domain.Model.Entity;

namespace Daldefen.Payments.Interfaces
{
    /// <summary>
    /// Read access to payments and confirmation posting. PaymentService and the polling job both go
    /// through this interface, so a test double can stand in for the remote API in either. The
    /// shown implementation is bound to one merchant site when it is built.
    /// </summary>
    public interface IPaymentProxy
    {
        /// <summary>
        /// Get Payment Notifications
        /// </summary>
        /// <returns></returns>
        List<PaymentNotification> GetPaymentNotifications();

        /// <summary>
        /// Get Payment Notifications Between Dates
        /// </summary>
        /// <param name="startDate"></param>
        /// <param name="endDate"></param>
        /// <returns></returns>
        List<PaymentNotification> GetPaymentNotifications(DateTime startDate, DateTime endDate);

        /// <summary>
        /// Get Payment By Id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        Payment GetPaymentById(long id);

        /// <summary>
        /// Get Payment By Pos Reference
        /// </summary>
        /// <param name="posReference"></param>
        /// <returns></returns>
        Payment GetPaymentByPosReference(string posReference);

        /// <summary>
        /// Gets the payments by merchant order identifier.
        /// </summary>
        /// <param name="merchantOrderId">The merchant order identifier.</param>
        /// <returns></returns>
        List<Payment> GetPaymentsByMerchantOrderId(string merchantOrderId);

        /// <summary>
        /// Confirm Payment Notification
        /// </summary>
        /// <param name="paymentConfirmation"></param>
        /// <returns></returns>
        bool ConfirmPaymentNotification(PaymentConfirmation paymentConfirmation);
    }
}
