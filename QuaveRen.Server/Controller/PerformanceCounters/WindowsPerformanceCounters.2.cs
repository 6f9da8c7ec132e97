/*
 * Wraps a fixed set of writable counters in one single-instance Windows performance counter
 * category and exposes them as an IStatsSink. SetupCategory must already have created the category
 * with matching counter names, or opening the counters in the constructor fails; RemoveCategory
 * deletes the category again. The constructor resets every counter to zero, Init loads the
 * starting gauges, and the event methods then step counters up and down as requests and jobs move
 * through the server. Dispose releases every opened counter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace QuaveRen.Server.Controller.PerformanceCounters
{
    /// <summary>
    /// A simple wrapper object for easy access to the server's performance counters
    /// </summary>
    public class WindowsPerformanceCounters : IStatsSink, IDisposable
    {
        private const string CountersCategoryName = "QuaveRen 10 Server";
        
        /// <summary>
        /// Possible performance counter names
        /// </summary>
        private static class CounterName
        {
            public const string QueueLength = "Job Queue Length";
            public const string JobRequestCount = "Job Request Count";
            public const string JobPoolLength = "Active Job Count";
            public const string DocumentTransferRate = "Document Transfer Bytes/s";
            public const string TotalDocumentProcessed = "Total Documents processed";
            public const string AverageInqueueTime = "Average In-queue Time";
            public const string AverageExecutionTime = "Average Execution Time";
            public const string ConnectedAgents = "Connected Agents";
        }

        // Simple performance counters
        private readonly PerformanceCounter _jobQueueLengthCounter;
        private readonly PerformanceCounter _jobRequestCount;
        private readonly PerformanceCounter _jobPoolSize;
        private readonly PerformanceCounter _agentCount;
        private readonly PerformanceCounter _documentTransferRate;
        private readonly PerformanceCounter _documentCount;
        private readonly PerformanceCounter _avgInqueueTime;
        private readonly PerformanceCounter _avgExecutionTime;
        /// <summary>
        /// Holds each counter the constructor opened, so Dispose can release them all.
        /// </summary>
        private readonly IList<IDisposable> _disposables;

        // Constructor
        public WindowsPerformanceCounters()
        {
            _disposables = new List<IDisposable>();
            Func<string, PerformanceCounter> performanceCounterFactory = name =>
                {
                    // Opened with readOnly false so values can be written. RawValue 0 clears
                    // whatever the shared counter held from an earlier run.
                    var counter = new PerformanceCounter(CountersCategoryName, name, false) { RawValue = 0 };
                    _disposables.Add(counter);
                    return counter;
                };

            // Instantiate counters
            _jobQueueLengthCounter = performanceCounterFactory(CounterName.QueueLength);
            _agentCount = performanceCounterFactory(CounterName.ConnectedAgents);
            _jobPoolSize = performanceCounterFactory(CounterName.JobPoolLength);
            _documentTransferRate = performanceCounterFactory(CounterName.DocumentTransferRate);
            _documentCount = performanceCounterFactory(CounterName.TotalDocumentProcessed);

            _avgInqueueTime = performanceCounterFactory(CounterName.AverageInqueueTime);
            _avgExecutionTime = performanceCounterFactory(CounterName.AverageExecutionTime);
            _jobRequestCount = performanceCounterFactory(CounterName.JobRequestCount);
        }

        // Init 
        public void Init(int jobRequestsCount, int jobQueueLength, int jobsExecuting)
        {
            // Only these three gauges take seeded values; the transfer, document, average and
            // agent counters stay at the constructor's zero.
            _jobQueueLengthCounter.RawValue = jobQueueLength;
            _jobPoolSize.RawValue = jobsExecuting;
            _jobRequestCount.RawValue = jobRequestsCount;
        }

        // Counter steps
        public void OnJobEnqueue() { _jobQueueLengthCounter.Increment(); }

        /// <summary>
        /// OnJobRequest and OnJobRequestProcessed move one counter in opposite directions, so it
        /// holds requests seen minus requests processed.
        /// </summary>
        public void OnJobRequest() { _jobRequestCount.Increment(); }

        public void OnJobRequestProcessed() { _jobRequestCount.Decrement(); }
        
        public void OnJobDequeue(int stayedInQueueSec)
        {
            _jobQueueLengthCounter.Decrement();
            // Seconds are scaled by Stopwatch.Frequency into stopwatch ticks, and because
            // Frequency is a long the product is computed as a long: 5 s at 10,000,000 ticks per
            // second adds 50,000,000.
            _avgInqueueTime.IncrementBy(stayedInQueueSec * Stopwatch.Frequency);
        }

        public void OnJobStart() { _jobPoolSize.Increment(); }

        public void JobCompleted(int lengthSec)
        {
            _jobPoolSize.Decrement();
            // Uses the same seconds-to-ticks scaling as OnJobDequeue.
            _avgExecutionTime.IncrementBy(lengthSec * Stopwatch.Frequency);
        }

        public void ReportDownloaded(long documentSize)
        {
            // The transfer counter is a per-second rate type, so adding byte sizes here yields
            // bytes per second. The document counter adds one per download.
            _documentTransferRate.IncrementBy(documentSize);
            _documentCount.Increment();
        }

        /// <summary>
        /// Set absolutely rather than stepped, so the caller must pass the full current total.
        /// </summary>
        public void UpdateAgentCount(int count) { _agentCount.RawValue = count; }

        public void Dispose()
        {
            foreach (var disposable in _disposables)
            {
                disposable.Dispose();
            }

            // Clearing the list makes a second Dispose call do nothing.
            _disposables.Clear();
        }

        public static void RemoveCategory()
        {
            // Checking first makes removal a no-op when the category was never created.
            if(PerformanceCounterCategory.Exists(CountersCategoryName))
            {
                PerformanceCounterCategory.Delete(CountersCategoryName);
            }
        }

        // Initialize Performance counters
        public static bool SetupCategory()
        {
            // Each name must match a CounterName the constructor opens. All eight counters are
            // NumberOfItems32 except the transfer rate and the two average-time counters.
            var counters = new CounterCreationDataCollection
            {
                new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems32, CounterName = CounterName.ConnectedAgents },
                new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems32, CounterName = CounterName.QueueLength },
                new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems32, CounterName = CounterName.JobRequestCount },
                new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems32, CounterName = CounterName.JobPoolLength },
                new CounterCreationData { CounterType = PerformanceCounterType.RateOfCountsPerSecond64, CounterName = CounterName.DocumentTransferRate },
                new CounterCreationData { CounterType = PerformanceCounterType.NumberOfItems32, CounterName = CounterName.TotalDocumentProcessed },
                new CounterCreationData { CounterType = PerformanceCounterType.CountPerTimeInterval32, CounterName = CounterName.AverageInqueueTime },
                new CounterCreationData { CounterType = PerformanceCounterType.CountPerTimeInterval32, CounterName = CounterName.AverageExecutionTime },
            };
            
            PerformanceCounterCategory.Create(CountersCategoryName, "QuaveRen 10 Server controller performance", 
                PerformanceCounterCategoryType.SingleInstance, counters);
            
            // True is the only value returned; a failure to create surfaces as an exception from
            // Create.
            return true;
        }
    }
}
