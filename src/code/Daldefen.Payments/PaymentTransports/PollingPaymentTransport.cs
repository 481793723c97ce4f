using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;
using Daldefen.Common;
using Daldefen.Domain.Model.Entity;
using Daldefen.Payments.Interfaces;
using Daldefen.Payments.Models;
using Daldefen.Payments.Proxies;

namespace Daldefen.Payments.PaymentTransports
{
    /// <summary>
    /// Polls the API on a Quartz schedule and raises PaymentReceived for each payment named in
    /// notifications from the last DateThreshold. The same payment is raised again on each poll for
    /// as long as the API keeps returning its notification in that window.
    /// </summary>
    public class PollingPaymentTransport : IPaymentTransport
    {
        #region Variables

        /// <summary>
        /// Quartz Job Name
        /// </summary>
        private const string _jobName = "payments_job";

        /// <summary>
        /// Quartz Listener Name
        /// </summary>
        private const string _jobListenerName = "payments_job_listener";

        /// <summary>
        /// Payment Proxy.
        /// </summary>
        internal IPaymentProxy _paymentProxy;

        /// <summary>
        /// Our Quartz Instance
        /// </summary>
        internal readonly IScheduler _scheduler;

        /// <summary>
        /// Quartz Job (What are we quartzing?)
        /// </summary>
        internal IJobDetail _checkForPaymentsJob;

        #endregion

        #region Properties

        /// <summary>
        /// Polling Interval [Seconds]
        /// </summary>
        public int IntervalInSeconds;


        /// <summary>
        /// The amount of time from which we will be able to retreieve payments
        /// </summary>
        public TimeSpan DateThreshold { get; set; } = new TimeSpan(1,0,0,0);
        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="intervalInSeconds"></param>
        public PollingPaymentTransport(int intervalInSeconds = 5)
        {
            // Read only when Initialize builds the trigger. Changing it afterwards does not alter
            // a running schedule.
            IntervalInSeconds = intervalInSeconds;
            // GetDefaultScheduler returns the process-wide default scheduler, so every instance of
            // this class shares it, and Dispose on one shuts it down for all. The job name is
            // fixed, so only one Initialize per scheduler can schedule its job.
            _scheduler = StdSchedulerFactory.GetDefaultScheduler().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Payment Received Event Handler
        /// </summary>
        public event EventHandler<PaymentEventArgs> PaymentReceived;

        #endregion

        #region Interface Members

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // Blocks until shutdown completes; a Quartz scheduler cannot be started again after
            // shutdown.
            _scheduler.Shutdown().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="merchantId"></param>
        /// <param name="siteId"></param>
        /// <param name="posKey"></param>
        /// <param name="posSecret"></param>
        public void Initialize(long merchantId, long siteId, Guid posKey, Guid posSecret)
        {
            // Uses the default API proxy built from these credentials.
            Initialize(merchantId, siteId, posKey, posSecret, null);
        }

        /// <summary>
        /// Initialize
        /// </summary>
        /// <param name="merchantId"></param>
        /// <param name="siteId"></param>
        /// <param name="posKey"></param>
        /// <param name="posSecret"></param>
        /// <param name="paymentProxy"></param>
        public void Initialize(long merchantId, long siteId, Guid posKey, Guid posSecret, IPaymentProxy paymentProxy)
        {
            // Rejects zero and negative ids, which is stricter than the PaymentService
            // constructor, where only zero is rejected.
            Guard.ArgumentNotLessThanOrEqualToZero(merchantId, "Merchant Id");
            Guard.ArgumentNotLessThanOrEqualToZero(siteId, "Site Id");
            Guard.ArgumentNotGuidEmpty(posKey, "POS Key");
            Guard.ArgumentNotGuidEmpty(posSecret, "POS Secret");

            _paymentProxy = paymentProxy ?? new PosApiPaymentProxy(merchantId, siteId, posKey, posSecret);

            // The job captures DateThreshold now, so setting DateThreshold after Initialize does
            // not change the polling window. The listener added next has no matcher, so it hears
            // every job on the shared scheduler.
            _checkForPaymentsJob = CreateCheckForPaymentsJob(_paymentProxy);

            // Create Job Listener (will fire of event when job completed)
            _scheduler.ListenerManager.AddJobListener(CreateCheckForPaymentsJobListener());

            // Set up Quartz
            CreateTimer(_checkForPaymentsJob, IntervalInSeconds);
            // Starting only after the job and listener are registered means the first, immediate
            // run already has a listener to report to.
            StartTimer();
        }

        /// <summary>
        /// Create Quartz Timer
        /// </summary>
        /// <param name="job"></param>
        /// <param name="interval"></param>
        private void CreateTimer(IJobDetail job, int interval)
        {
            // StartNow with RepeatForever gives a first poll at once, then one every interval
            // seconds; with 5 that is 0s, 5s, 10s and so on. DisallowConcurrentExecution keeps a
            // slow poll from overlapping the next one.
            var trigger = TriggerBuilder.Create()
                                .WithSimpleSchedule(x => x
                                    .WithIntervalInSeconds(interval)
                                    .RepeatForever())
                                .StartNow()
                                .Build();

            // Throws if a job named payments_job already exists in this scheduler.
            _scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Start the timer
        /// </summary>
        private void StartTimer()
        {
            Guard.InstanceNotNull(_scheduler, "Scheduler");
            _scheduler.Start().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Create Check For Payments Job
        /// </summary>
        /// <param name="paymentProxy"></param>
        /// <returns></returns>
        private IJobDetail CreateCheckForPaymentsJob(IPaymentProxy paymentProxy)
        {
            Guard.ArgumentNotNull(paymentProxy, "Payment Proxy");

            // The live proxy object goes into the JobDataMap, which requires a job store that
            // keeps the map in memory rather than serializing it.
            var job = JobBuilder.Create<CheckForPaymentsJob>()
                .WithIdentity(_jobName)
                .Build();

            job.JobDataMap["PaymentsProxy"] = paymentProxy;
            // Stored as a copy of the TimeSpan, so later changes to the property do not reach the
            // job.
            job.JobDataMap["DateThreshold"] = DateThreshold;
            return job;
        }

        /// <summary>
        /// Create  Job Listener
        /// </summary>
        /// <returns></returns>
        private IJobListener CreateCheckForPaymentsJobListener()
        {
            var listener = new CheckForPaymentsJobListener(_jobListenerName);
            listener.OnPaymentNotificationsReceived += ListenerOnPaymentNotificationsReceived;

            return listener;
        }

        /// <summary>
        /// On Payment Notifications Received
        /// 
        /// Called by job listener once job has completed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="paymentListEventArgs"></param>
        private void ListenerOnPaymentNotificationsReceived(object sender, PaymentListEventArgs paymentListEventArgs)
        {
            // Payments is an empty array, never null, when a run produced none. Items can be null
            // where GetPaymentById found nothing.
            foreach (var payment in paymentListEventArgs.Payments)
            {
                // Runs on the Quartz worker thread, so subscribers run there too.
                PaymentReceived?.Invoke(this, new PaymentEventArgs { Payment = payment });
            }
        }

        #endregion

        #region Quartz Job Definitions

        /// <summary>
        /// Quartz Job (Check For Payments)
        /// </summary>
        [DisallowConcurrentExecution]
        internal class CheckForPaymentsJob : IJob
        {
            /// <summary>
            /// When Quartz executes our job, this method will fire
            /// </summary>
            /// <param name="context"></param>
            public Task Execute(IJobExecutionContext context)
            {
                // The keys must match the ones written in CreateCheckForPaymentsJob.
                // MergedJobDataMap combines job and trigger data for this run.
                var paymentProxy = (IPaymentProxy)context.MergedJobDataMap["PaymentsProxy"];
                var dateThreshold = (TimeSpan) context.MergedJobDataMap["DateThreshold"];

                Guard.InstanceNotNull(paymentProxy, "Payment Proxy");
                Guard.InstanceNotNull(dateThreshold, "Date Threshold");

                // Get Notifications
                var paymentNotifications = paymentProxy.GetPaymentNotifications(DateTime.UtcNow.Subtract(dateThreshold), DateTime.UtcNow);
                // The window runs from now minus DateThreshold to now, in UTC. With the one-day
                // default, a notification is picked up on every poll for 24 hours.
                var payments = new List<Payment>();

                // For Each Payment
                foreach (var paymentNotification in paymentNotifications)
                {
                    // One extra request per notification; an id that is not found adds null to the
                    // list.
                    var payment = paymentProxy.GetPaymentById(paymentNotification.PaymentId);
                    payments.Add(payment);
                }

                // Update Context
                context.MergedJobDataMap["Payments"] = payments.ToArray();
                // The listener reads the result from this same context. The merged map is built
                // for each run, so results do not carry into the next run.
                return Task.CompletedTask;
            }
        }

        /// <summary>
        /// Quartz calls JobWasExecuted after every run, failed ones included, and this class passes
        /// the result on as one batch event.
        /// </summary>
        internal class CheckForPaymentsJobListener : IJobListener
        {
            /// <summary>
            /// Payment Notification Received Event
            /// </summary>
            public event EventHandler<PaymentListEventArgs> OnPaymentNotificationsReceived;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="name"></param>
            public CheckForPaymentsJobListener(string name)
            {
                Name = name;
            }

            /// <summary>
            /// Job To Be Executed
            /// </summary>
            /// <param name="context"></param>
            public Task JobToBeExecuted(IJobExecutionContext context, CancellationToken cancellationToken = default)
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Job Execution Vetoed
            /// </summary>
            /// <param name="context"></param>
            public Task JobExecutionVetoed(IJobExecutionContext context, CancellationToken cancellationToken = default)
            {
                return Task.CompletedTask;
            }

            /// <summary>
            /// Job Was Executed
            /// </summary>
            /// <param name="context"></param>
            /// <param name="jobException"></param>
            public Task JobWasExecuted(IJobExecutionContext context, JobExecutionException jobException, CancellationToken cancellationToken = default)
            {
                // Get Payments (none when the job failed)
                var payments = (Payment[]) context.MergedJobDataMap.Get("Payments") ?? new Payment[0];

                // Fire Payment Received Event
                OnPaymentNotificationsReceived?.Invoke(this, new PaymentListEventArgs {Payments = payments});
                return Task.CompletedTask;
            }

            /// <summary>
            /// Name
            /// </summary>
            public string Name { get; }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Payment List Event Args (Can Replace with Generic One)
        /// </summary>
        internal class PaymentListEventArgs : EventArgs
        {
            /// <summary>
            /// Never null when raised by the listener.
            /// </summary>
            public Payment[] Payments { get; set; }
        }

        #endregion
    }
}
