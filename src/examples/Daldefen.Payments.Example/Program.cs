/*
 * Runs one command named by the first argument against the configured merchant site and maps the
 * outcome to an exit code: 0 when it ran, 1 for an unknown command or any exception, whose message
 * is printed. Most commands build their own PaymentService; notifications asks a
 * PosApiPaymentProxy directly with the Setup values, and payments found, or their absence, are
 * written by Print.
 */
using System;
using System.Collections.Generic;
using Daldefen.Common.Enums;
using Daldefen.Domain.Model.Entity;
using Daldefen.Payments.Proxies;

namespace Daldefen.Payments.Example
{
    /// <summary>
    /// A POS application's part: listen for payments, look them up and confirm them
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            try
            {
                // With no arguments the command is empty and falls to the usage text; a missing
                // second argument stays null.
                var command = args.Length > 0 ? args[0] : "";
                var argument = args.Length > 1 ? args[1] : null;

                switch (command)
                {
                    case "listen":
                        var service = new PaymentService();
                        service.PaymentReceived += (sender, eventArgs) => Print(eventArgs.Payment);
                        // ListenForPayments returns while payments go on arriving at the handler,
                        // so the ReadLine below is what keeps the process alive until Enter.
                        service.ListenForPayments();
                        Console.WriteLine("Listening for payments; Enter stops.");
                        Console.ReadLine();
                        // Listening ends the same way the tests end it, by disposing the service's
                        // transport.
                        service.Transport.Dispose();
                        break;

                    case "payment":
                        // long.Parse throws on a missing or non-numeric id, for example "payment
                        // abc", and the catch turns that into exit code 1.
                        Print(new PaymentService().GetPaymentById(long.Parse(argument)));
                        break;

                    case "posreference":
                        Print(new PaymentService().GetPaymentByPosReference(argument));
                        break;

                    case "order":
                        (new PaymentService().GetPaymentsByMerchantOrderId(argument) ?? new List<Payment> { null }).ForEach(Print);
                        break;

                    case "confirm":
                        var confirmed = new PaymentService().ConfirmPayment(long.Parse(argument), PaymentConfirmationStatus.Success);
                        Console.WriteLine(confirmed ? "confirmed" : "not confirmed");
                        break;

                    case "notifications":
                        // Unlike the other commands, this one builds no PaymentService.
                        var notifications = new PosApiPaymentProxy(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret).GetPaymentNotifications();
                        notifications.ForEach(notification => Console.WriteLine($"Payment {notification.PaymentId} waits for confirmation"));
                        Console.WriteLine($"{notifications.Count} notification(s)");
                        break;

                    default:
                        Console.WriteLine("Usage: listen | payment ID | posreference REF | order MERCHANT_ORDER_ID | confirm ID | notifications");
                        return 1;
                }

                return 0;
            }
            catch (Exception exception)
            {
                Console.WriteLine($"Error: {exception.Message}");
                return 1;
            }
        }

        /// <summary>
        /// Print Payment ("not found" for none)
        /// </summary>
        /// <param name="payment"></param>
        private static void Print(Payment payment)
        {
            Console.WriteLine(payment == null
                ? "not found"
                : $"Payment {payment.Id}: POS reference {payment.PosReference}, merchant order {payment.MerchantOrderId}, receipt {payment.ReceiptStatus}");
        }
    }
}
