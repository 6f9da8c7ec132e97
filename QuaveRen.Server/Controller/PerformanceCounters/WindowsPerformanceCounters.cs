/*
 * Publishes controller statistics to eight Windows performance counters in one single-instance
 * category. SetupCategory registers the category and each counter's type, and it must already have
 * run before the constructor, which opens every counter for writing and resets it to zero;
 * RemoveCategory deletes the category. The IStatsSink methods adjust the counters as events are
 * reported, and Dispose releases every counter the constructor opened. The names in CounterName
 * tie registration and use together, so changing a name in only one of those places makes the
 * constructor fail.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System;

namespace QuaveRen.Server.Controller.PerformanceCounters
{
	public class WindowsPerformanceCounters : IStatsSink, IDisposable
	{
		/// <summary>
		/// The one name used both to register the category and to open its counters.
		/// </summary>
		private const string CountersCategoryName = "QuaveRen 12 Server";
		private readonly PerformanceCounter _jobQueueLengthCounter;
		private readonly PerformanceCounter _jobRequestCount;
		private readonly PerformanceCounter _jobPoolSize;
		private readonly PerformanceCounter _agentCount;
		private readonly PerformanceCounter _documentTransferRate;
		private readonly PerformanceCounter _documentCount;
		private readonly PerformanceCounter _avgInqueueTime;
		private readonly PerformanceCounter _avgExecutionTime;

		private readonly IList<IDisposable> _disposables;

		static class CounterName 
		{
			public const string QueueLength = "Job Queue Length";
			public const string JobRequestCount = "Job Request Count";
			public const string JobPoolLength = "Active Job Count";
			public const string DocumentTransferRate = "Document Transfer Bytes";
			public const string TotalDocumentProcessed = "Total Documents processed";
			public const string AverageInqueueTime = "Average In-queue Time";
			public const string AverageExecutionTime = "Average Execution Time";
			public const string ConnectedAgents = "Connected Agents";
		}

		public WindowsPerformanceCounters()
		{
			_disposables = new List<IDisposable>();

			// Each counter is opened writable with its raw value reset to zero and is recorded for
			// Dispose as soon as it exists.
			Func<string, PerformanceCounter> createCounter = 
				(name) =>
					{
						PerformanceCounter counter = new PerformanceCounter(CountersCategoryName, name, false) { RawValue = 0 };
						_disposables.Add(counter);
						return counter;
					};

			_jobQueueLengthCounter = createCounter(CounterName.QueueLength);
			_agentCount = createCounter(CounterName.ConnectedAgents);
			_jobPoolSize = createCounter(CounterName.JobPoolLength);
			_documentTransferRate = createCounter(CounterName.DocumentTransferRate);
			_documentCount = createCounter(CounterName.TotalDocumentProcessed);
			_avgInqueueTime = createCounter(CounterName.AverageInqueueTime);
			_avgExecutionTime = createCounter(CounterName.AverageExecutionTime);
			_jobRequestCount = createCounter(CounterName.JobRequestCount);
		}

		#region Implementation of IStatsSink
		/// <summary>
		/// Sets absolute values for the four item-count counters; the document and timing counters
		/// keep the zero set by the constructor.
		/// </summary>
		public void Init(int jobRequestsCount, int jobQueueLength, int jobsExecuting, int agentCount)
		{
			_jobQueueLengthCounter.RawValue = jobQueueLength;
			_jobPoolSize.RawValue = jobsExecuting;
			_jobRequestCount.RawValue = jobRequestsCount;
			_agentCount.RawValue = agentCount;
		}

		public void OnJobEnqueue()
		{
			_jobQueueLengthCounter.Increment();
		}

        public void OnJobRequest()
        {
            _jobRequestCount.Increment();
        }

	    public void OnJobRequestProcessed()
	    {
            _jobRequestCount.Decrement();
	    }

	    public void OnJobDequeue(int stayedInQueueSec)
		{
			_jobQueueLengthCounter.Decrement();

            // Stopwatch.Frequency is a long, so the product is computed in 64 bits: 5 seconds at a
            // frequency of 10,000,000 ticks per second adds 50,000,000.
            _avgInqueueTime.IncrementBy(stayedInQueueSec * Stopwatch.Frequency);
		}

		public void OnJobStart()
		{
			_jobPoolSize.Increment();
		}

		public void JobCompleted(int lengthSec)
		{
			_jobPoolSize.Decrement();

			// Whole seconds are scaled to stopwatch ticks, as for the in-queue time.
			_avgExecutionTime.IncrementBy(lengthSec * Stopwatch.Frequency);
		}

		public void ReportDownloaded(long documentSize)
		{
			// The byte count feeds a rate-per-second counter, so a monitor shows bytes transferred
			// per second, while the document count grows by one per report.
			_documentTransferRate.IncrementBy(documentSize);
			_documentCount.Increment();
		}

		public void UpdateAgentCount(int count)
		{
			// Overwritten rather than incremented, because the caller passes the full count of
			// connected agents each time.
			_agentCount.RawValue = count;
		}

		#endregion

		#region Implementation of IDisposable
		public void Dispose()
		{
			foreach (IDisposable disposable in _disposables)
			{
				disposable.Dispose();
			}

			// Clearing the list makes a second Dispose call do nothing.
			_disposables.Clear();
		}

		#endregion

		public static void RemoveCategory()
		{
			// The existence check makes removal on a machine without the category do nothing.
			if (PerformanceCounterCategory.Exists(CountersCategoryName))
			{
				PerformanceCounterCategory.Delete(CountersCategoryName);
			}
		}

		public static bool SetupCategory()
		{
			// The counter types set how a monitor reads each value: NumberOfItems32 counters show
			// raw values, the transfer counter shows a per-second rate, and the two time counters
			// use CountPerTimeInterval32.
			CounterCreationDataCollection ccdc = new CounterCreationDataCollection
			                                         {
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.NumberOfItems32,
			                                         			CounterName = CounterName.ConnectedAgents
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.NumberOfItems32,
			                                         			CounterName = CounterName.QueueLength
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.NumberOfItems32,
			                                         			CounterName = CounterName.JobRequestCount
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.NumberOfItems32,
			                                         			CounterName = CounterName.JobPoolLength
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.RateOfCountsPerSecond64,
			                                         			CounterName = CounterName.DocumentTransferRate
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.NumberOfItems32,
			                                         			CounterName =
			                                         				CounterName.TotalDocumentProcessed
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.CountPerTimeInterval32,
			                                         			CounterName =
			                                         				CounterName.AverageInqueueTime
			                                         		},
			                                         	new CounterCreationData
			                                         		{
			                                         			CounterType =
			                                         				PerformanceCounterType.CountPerTimeInterval32,
			                                         			CounterName =
			                                         				CounterName.AverageExecutionTime
			                                         		},
			                                         };

			// No existence check comes before creation, so an earlier registration has to be
			// cleared with RemoveCategory first; the method returns true whenever Create returns.
			PerformanceCounterCategory.Create(CountersCategoryName, "QuaveRen 12 Server controller performance",
											   PerformanceCounterCategoryType.SingleInstance, ccdc);

			return true;
		}
	}
}
