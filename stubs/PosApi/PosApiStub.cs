// Stand-in for the Daldefen POS API, the payments server that can't be had here.
// It serves the one merchant site of a JSON data file, read anew on every request,
// and answers every resource that PosApiPaymentProxy builds, in the BaseApiResponse envelope.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Daldefen.Common.Enums;
using Daldefen.Domain.Model;
using Daldefen.Domain.Model.Entity;
using Daldefen.Domain.Security;

namespace PosApi
{
    /// <summary>
    /// Data file: the merchant site and its payments
    /// </summary>
    public record SiteData(long MerchantId, long SiteId, Guid PosKey, Guid PosSecret, List<Payment> Payments);

    public class PosApiStub : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:5080/pointofsale/api/v2/";

        public static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true, WriteIndented = true, Converters = { new JsonStringEnumConverter() } };

        private readonly string _dataFile;
        private readonly string _basePath;
        private readonly HttpListener _listener = new();

        /// <summary>
        /// When the stand-in first saw each payment, and which payments are confirmed
        /// </summary>
        private readonly ConcurrentDictionary<long, DateTime> _firstSeen = new();
        private readonly ConcurrentDictionary<long, bool> _confirmed = new();

        public PosApiStub(string dataFile, string prefix = DefaultPrefix)
        {
            _dataFile = dataFile;
            _basePath = new Uri(prefix).AbsolutePath;
            _listener.Prefixes.Add(prefix);
        }

        public static void Main(string[] args)
        {
            var prefix = args.Length > 1 ? args[1] : DefaultPrefix;
            using var stub = new PosApiStub(args[0], prefix);
            stub.Start();
            Console.WriteLine($"POS API stand-in listening on {prefix} (Ctrl+C stops it)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                    Handle(await _listener.GetContextAsync());
            });
        }

        public void Dispose() => _listener.Close();

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var (status, response) = (404, new BaseApiResponse<object> { StatusId = ResponseStatus.Error, Message = "Not found" });
            try
            {
                var site = JsonSerializer.Deserialize<SiteData>(File.ReadAllText(_dataFile), Json);
                site.Payments.ForEach(p => _firstSeen.TryAdd(p.Id, DateTime.UtcNow));

                // merchants/{merchantId}/sites/{siteId}/{resource}
                var segments = request.Url.AbsolutePath.Substring(_basePath.Length).Trim('/').ToLowerInvariant().Split('/');
                var resource = string.Join("/", segments.Skip(4));
                var query = request.QueryString;
                List<object> data = null;

                if (segments.Length < 5 || segments[0] != "merchants" || segments[2] != "sites")
                {
                    // Not a resource of the API: 404
                }
                else if (segments[1] != site.MerchantId.ToString() || segments[3] != site.SiteId.ToString()
                         || request.Headers["PosKey"] != site.PosKey.ToString()
                         || request.Headers["Signature"] != PosApiSignature.CreateSignature(site.PosKey.ToString(), site.PosSecret.ToString()))
                    (status, response.Message) = (401, "Unauthorized");
                else if (request.HttpMethod == "GET" && resource == "paymentnotifications")
                    data = site.Payments.Where(p => !_confirmed.ContainsKey(p.Id) && (query["startDate"] == null || InWindow(_firstSeen[p.Id], query["startDate"], query["endDate"])))
                        .Select(p => (object)new PaymentNotification { PaymentId = p.Id }).ToList();
                else if (request.HttpMethod == "GET" && resource == "payments")
                    data = site.Payments.Where(p => (query["posreference"] == null || p.PosReference == query["posreference"])
                                                    && (query["merchantOrderId"] == null || p.MerchantOrderId == query["merchantOrderId"])).ToList<object>();
                else if (request.HttpMethod == "GET" && segments.Length == 6 && segments[4] == "payments")
                    data = site.Payments.Where(p => p.Id.ToString() == segments[5]).ToList<object>();
                else if (request.HttpMethod == "POST" && resource == "paymentconfirmations")
                    data = JsonSerializer.Deserialize<List<PaymentConfirmation>>(request.InputStream, Json)
                        .Select(c => (object)(site.Payments.Any(p => p.Id == c.PaymentId) && _confirmed.TryAdd(c.PaymentId, true))).ToList();

                if (data != null)
                    (status, response.StatusId, response.Message, response.Data) = (200, ResponseStatus.Success, null, data);
            }
            catch (Exception exception)
            {
                (status, response.Message) = (500, exception.Message);
            }

            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            JsonSerializer.Serialize(context.Response.OutputStream, response, Json);
            context.Response.Close();
        }

        /// <summary>
        /// Within the window as the proxy sends it (invariant culture, UTC, whole seconds)
        /// </summary>
        private static bool InWindow(DateTime seen, string startDate, string endDate)
        {
            const DateTimeStyles utc = DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal;
            return seen >= DateTime.Parse(startDate, CultureInfo.InvariantCulture, utc)
                   && seen < DateTime.Parse(endDate, CultureInfo.InvariantCulture, utc).AddSeconds(1);
        }
    }
}
