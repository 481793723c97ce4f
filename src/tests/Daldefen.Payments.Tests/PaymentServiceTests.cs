/*
 * Exercises PaymentService and PosApiPaymentProxy over real HTTP against a PosApiStub on a free
 * loopback port, whose payments live in a temp JSON file that a test can rewrite while it runs.
 * Most tests build a StandIn before making a service or proxy, which points Settings.ApiBaseUrl at
 * that port, and dispose it afterwards. Listening tests also dispose the service's transport in a
 * finally, so background polling stops before the next test starts. The Error Paths tests cover
 * refused signatures, non-success StatusId values and argument checks.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Daldefen.Common.Enums;
using Daldefen.Domain.Exceptions;
using Daldefen.Domain.Model.Entity;
using Daldefen.Payments.PaymentTransports;
using Daldefen.Payments.Proxies;
using PosApi;
using Xunit;

// The Quartz default scheduler and Settings.ApiBaseUrl are shared by the whole process
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Daldefen.Payments.Tests
{
    public class PaymentServiceTests
    {
        #region Helpers

        /// <summary>
        /// The POS API stand-in (stubs/PosApi) on a free loopback port, serving the site of App.config;
        /// the library is pointed at it.
        /// </summary>
        private sealed class StandIn : IDisposable
        {
            /// <summary>
            /// GetTempFileName creates the file empty, and Write fills it before the server starts,
            /// so the first request already finds valid JSON.
            /// </summary>
            private readonly string _dataFile = Path.GetTempFileName();
            private readonly PosApiStub _stub;

            public StandIn(params Payment[] payments) : this(FreeLoopbackUrl(), payments)
            {
            }

            /// <summary>
            /// The order matters: data is written, then the URL is set, then the server starts on
            /// that URL with the trailing slash that HttpListener prefixes need.
            /// </summary>
            public StandIn(string url, params Payment[] payments)
            {
                Write(payments);
                Settings.ApiBaseUrl = url;
                _stub = new PosApiStub(_dataFile, Settings.ApiBaseUrl + "/");
                _stub.Start();
            }

            public void Write(params Payment[] payments)
            {
                // Uses the App.config merchant site, so requests signed with the configured key
                // and secret pass the server's id, PosKey and Signature checks.
                var site = new SiteData(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret, payments.ToList());
                // Writes a side file and moves it over the data file, so a request reading the
                // file meanwhile sees the old or new content rather than a partly written one.
                File.WriteAllText(_dataFile + ".new", JsonSerializer.Serialize(site, PosApiStub.Json));
                File.Move(_dataFile + ".new", _dataFile, true);
            }

            public void Dispose()
            {
                // The listener is closed before the data file is deleted.
                _stub.Dispose();
                File.Delete(_dataFile);
            }
        }

        private static string FreeLoopbackUrl()
        {
            // Port 0 lets the operating system choose an unused port; the listener is stopped at
            // once only to free it for the server.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://127.0.0.1:{port}/pointofsale/api/v2";
        }

        /// <summary>
        /// For example, id 7 gives PosReference "POS-7" under merchant order "ORDER-1".
        /// </summary>
        private static Payment NewPayment(long id, string merchantOrderId = "ORDER-1") =>
            new Payment { Id = id, PosReference = $"POS-{id}", MerchantOrderId = merchantOrderId, ReceiptStatus = ReceiptStatus.Success };

        /// <summary>
        /// Reads the service's own proxy, so the ids listed are the payments the server still holds
        /// as unconfirmed.
        /// </summary>
        private static long[] PendingIds(PaymentService service) =>
            service._paymentProxy.GetPaymentNotifications().Select(notification => notification.PaymentId).ToArray();

        #endregion

        #region Jobs

        [Fact]
        public void ListenForPayments_RaisesEachPaymentOnceAfterConfirmingIt_IncludingOneAddedWhileListening()
        {
            using var standIn = new StandIn(NewPayment(1), NewPayment(2));
            var service = new PaymentService(new PollingPaymentTransport(1));
            var received = new ConcurrentQueue<long>();
            service.PaymentReceived += (sender, args) => received.Enqueue(args.Payment.Id);

            service.ListenForPayments();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => received.Count >= 2, TimeSpan.FromSeconds(20)));
                // Payments 1 and 2 stay in the data, and the server still remembers them as
                // confirmed, so only payment 3 is new.
                standIn.Write(NewPayment(1), NewPayment(2), NewPayment(3));
                Assert.True(SpinWait.SpinUntil(() => received.Count >= 3, TimeSpan.FromSeconds(20)));
                // Leaves time for any second raise of a payment to show up before the exact list
                // is checked.
                Thread.Sleep(2500);

                Assert.Equal(new long[] { 1, 2, 3 }, received.OrderBy(id => id));
                Assert.Empty(PendingIds(service));
            }
            finally
            {
                service.Transport.Dispose();
            }
        }

        [Fact]
        public void ListenForPayments_WithAutoConfirmOff_RaisesThePaymentButLeavesItPending()
        {
            using var standIn = new StandIn(NewPayment(1));
            var service = new PaymentService(new PollingPaymentTransport(1)) { AutoConfirm = false };
            var received = new ConcurrentQueue<long>();
            service.PaymentReceived += (sender, args) => received.Enqueue(args.Payment.Id);

            service.ListenForPayments();
            try
            {
                Assert.True(SpinWait.SpinUntil(() => received.Contains(1), TimeSpan.FromSeconds(20)));
                // The payment was raised, yet it is still listed as pending, because nothing
                // confirmed it.
                Assert.Equal(new long[] { 1 }, PendingIds(service));
            }
            finally
            {
                service.Transport.Dispose();
            }
        }

        [Fact]
        public void ListenForPayments_AfterFailedPollsAndConfirmations_GoesOnAndRaisesThePaymentOnceConfirmed()
        {
            // Nothing listens at the API's address yet, so the polls fail; then the service's confirmations are refused (401)
            var url = Settings.ApiBaseUrl = FreeLoopbackUrl();
            // Built with a proxy signed with a random secret, which the server answers with 401
            // once it runs.
            var service = new PaymentService(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret, new PollingPaymentTransport(1),
                new PosApiPaymentProxy(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Guid.NewGuid()));
            var received = new ConcurrentQueue<long>();
            service.PaymentReceived += (sender, args) => received.Enqueue(args.Payment.Id);

            service.ListenForPayments();
            try
            {
                Thread.Sleep(2500);
                using var standIn = new StandIn(url, NewPayment(1));
                Thread.Sleep(2500);
                // Payment 1 exists by now, but with every confirmation refused no event was
                // raised.
                Assert.Empty(received);

                // Swapping in a correctly signed proxy lets the next confirmation succeed, after
                // which the payment must be raised.
                service._paymentProxy = new PosApiPaymentProxy(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret);
                Assert.True(SpinWait.SpinUntil(() => received.Contains(1), TimeSpan.FromSeconds(20)));
            }
            finally
            {
                service.Transport.Dispose();
            }
        }

        [Fact]
        public void GetPaymentById_ReturnsThePayment_OrNullWhenUnknown()
        {
            using var standIn = new StandIn(NewPayment(1), NewPayment(2));
            var service = new PaymentService();

            Assert.Equal("POS-2", service.GetPaymentById(2).PosReference);
            // An unknown id gives null rather than an exception.
            Assert.Null(service.GetPaymentById(9));
        }

        [Fact]
        public void GetPaymentByPosReference_ReturnsThePayment_OrNullWhenUnknown()
        {
            using var standIn = new StandIn(NewPayment(1), NewPayment(2));
            var service = new PaymentService();

            Assert.Equal(2, service.GetPaymentByPosReference("POS-2").Id);
            Assert.Null(service.GetPaymentByPosReference("POS-9"));
        }

        [Fact]
        public void GetPaymentsByMerchantOrderId_ReturnsTheOrdersPayments_OrNullWhenNone()
        {
            using var standIn = new StandIn(NewPayment(1, "ORDER-A"), NewPayment(2, "ORDER-B"), NewPayment(3, "ORDER-A"));
            var service = new PaymentService();

            Assert.Equal(new long[] { 1, 3 }, service.GetPaymentsByMerchantOrderId("ORDER-A").Select(payment => payment.Id));
            // No matching payment gives null, not an empty list.
            Assert.Null(service.GetPaymentsByMerchantOrderId("ORDER-C"));
        }

        [Fact]
        public void ConfirmPayment_ConfirmsIt_SoItIsNoLongerPending()
        {
            // Id 3,000,000,000 is above int.MaxValue (2,147,483,647), so confirming it checks that
            // ids stay long all the way to the server.
            using var standIn = new StandIn(NewPayment(1), NewPayment(2), NewPayment(3000000000));
            var service = new PaymentService();

            Assert.True(service.ConfirmPayment(1, PaymentConfirmationStatus.Success, "paid"));
            Assert.True(service.ConfirmPayment(3000000000, PaymentConfirmationStatus.Success));
            Assert.Equal(new long[] { 2 }, PendingIds(service));
        }

        [Fact]
        public void GetPaymentNotifications_ListsPendingPayments_AllOrBetweenDates()
        {
            using var standIn = new StandIn(NewPayment(1), NewPayment(2));
            var proxy = new PosApiPaymentProxy(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Setup.PosSecret);

            Assert.Equal(2, proxy.GetPaymentNotifications().Count);
            // The server records when it first saw each payment at the first request, so the last
            // hour includes both and the day before yesterday includes neither.
            Assert.Equal(2, proxy.GetPaymentNotifications(DateTime.UtcNow.AddHours(-1), DateTime.UtcNow).Count);
            Assert.Empty(proxy.GetPaymentNotifications(DateTime.UtcNow.AddDays(-2), DateTime.UtcNow.AddDays(-1)));
        }

        #endregion

        #region Error Paths

        [Fact]
        public void Request_SignedWithAnotherSecret_FailsWithHttpError()
        {
            using var standIn = new StandIn(NewPayment(1));
            var service = new PaymentService(Setup.MerchantId, Setup.SiteId, Setup.PosKey, Guid.NewGuid(), null, null);

            // Assert.Throws checks the exact type, so the 401 must surface as a plain Exception,
            // not a subclass.
            Assert.Throws<Exception>(() => service.GetPaymentById(1));
        }

        [Theory]
        [InlineData("Error", typeof(Exception))]
        [InlineData("LimitReached", typeof(PosApiAuthException))]
        public void ApiResponseStatus_OtherThanSuccess_Throws(string statusId, Type exceptionType)
        {
            // A few-line responder answering one request with the given StatusId
            Settings.ApiBaseUrl = FreeLoopbackUrl();
            // The responder takes a single request, so each case makes only one call.
            using var responder = new HttpListener { Prefixes = { Settings.ApiBaseUrl + "/" } };
            responder.Start();
            Task.Run(async () =>
            {
                var context = await responder.GetContextAsync();
                context.Response.ContentType = "application/json";
                // The body has no Data, and StatusId is sent as the enum name.
                context.Response.OutputStream.Write(Encoding.UTF8.GetBytes($"{{\"StatusId\":\"{statusId}\",\"Message\":\"API says no\"}}"));
                context.Response.Close();
            });

            var exception = Assert.Throws(exceptionType, () => new PaymentService().GetPaymentById(1));
            // A PosApiAuthException builds its message from its reasons, so only the plain
            // Exception is expected to carry the API's Message.
            if (exception is not PosApiAuthException)
                Assert.Equal("API says no", exception.Message);
        }

        [Fact]
        public void Guards_RejectMissingSettingsBadArgumentsAndUnknownPayments()
        {
            using var standIn = new StandIn(NewPayment(1));

            var zeroMerchant = Assert.Throws<ArgumentOutOfRangeException>(() => new PaymentService(0, Setup.SiteId, Setup.PosKey, Setup.PosSecret, null, null));
            // The expected ParamName contains a space.
            Assert.Equal("Merchant Id", zeroMerchant.ParamName);
            Assert.Throws<ArgumentException>(() => new PaymentService(Setup.MerchantId, Setup.SiteId, Guid.Empty, Setup.PosSecret, null, null));
            // Assert.Throws needs exactly ArgumentException, so an empty string must fail the
            // length check rather than a null check.
            Assert.Throws<ArgumentException>(() => new PaymentService().GetPaymentByPosReference(""));
            // Confirming an id the server does not know, such as 9, must end in
            // InvalidOperationException rather than a false result.
            Assert.Throws<InvalidOperationException>(() => new PaymentService().ConfirmPayment(9, PaymentConfirmationStatus.Success));
        }

        #endregion
    }
}
