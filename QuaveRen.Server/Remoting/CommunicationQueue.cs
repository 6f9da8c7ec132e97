using System;
using System.Collections.Generic;
using System.Timers;

namespace QuaveRen.Server.Remoting
{
	/// <summary>
	/// Represents a queue of communications which are executing invocations of Endpoint methods.
	/// </summary>
	public sealed class CommunicationQueue
	{
		#region Fields

		/// <summary>
		/// The repeat interval value.
		/// </summary>
		private readonly double _repeatInterval;

		/// <summary>
		/// The queue of communications.
		/// </summary>
		private readonly Queue<Action> _queue;

		/// <summary>
		/// The synchronization object.
		/// </summary>
		private readonly object _syncRoot;

		/// <summary>
		/// The repeat communication timer.
		/// </summary>
		private Timer _timer;

		/// <summary>
		/// Indicates whether a communication is in the queue.
		/// </summary>
		private bool _isCommunicating;

		#endregion

        #region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="CommunicationQueue"/> class and sets the specified repeat interval.
		/// </summary>
		/// <param name="repeatInterval">The repeat interval.</param>
		public CommunicationQueue(double repeatInterval)
		{
			_repeatInterval = repeatInterval;
			_queue = new Queue<Action>();
			_syncRoot = new object();
			_timer = null;
			_isCommunicating = false;
		}
		
		#endregion

		#region Methods

		/// <summary>
		/// Adds the specified communication to the queue.
		/// </summary>
		/// <param name="communicationAction">The communication.</param>
		public void Enqueue(Action communicationAction)
		{
			lock (_queue)
			{
				_queue.Enqueue(communicationAction);
			}

			// Starts processing now; returns at once if a call is already in progress.
			Dequeue();
		}

		/// <summary>
		/// Removes all items from the queue.
		/// </summary>
		public void Clear()
		{
			lock (_queue)
			{
				_queue.Clear();
				if (_timer == null)
				{
					return;
				}

				_timer.Dispose();
				_timer = null;
			}
		}

		/// <summary>
		/// Removes communication from the queue and executes it.
		/// </summary>
		private void Dequeue()
		{
			// Unlocked pre-check lets a second caller return without waiting on _syncRoot while a
			// call is in progress; the flag is checked again under the lock.
			if (_isCommunicating)
			{
				return;
			}

			lock (_syncRoot)
			{
				if (_isCommunicating)
				{
					return;
				}

                // This is a call to the communication method.
                // Until this call is completed, we can not make a new one.
                _isCommunicating = true;
                
				Action communicationAction;
				lock (_queue)
				{
					if (_queue.Count == 0)
					{
						// Nothing left to send, so the retry timer is no longer needed.
						if (_timer != null)
						{
							_timer.Dispose();
							_timer = null;
						}
						_isCommunicating = false;
						return;
					}
					// Peek, not Dequeue: the call stays at the front so a failure leaves it there
					// to be retried by the timer.
					communicationAction = _queue.Peek();
				}

				try
				{
					communicationAction();

					lock (_queue)
					{
						// Clear may have emptied the queue while the call ran, so the head is
						// removed only if it is still the call that ran.
						if (_queue.Count != 0 && ReferenceEquals(_queue.Peek(), communicationAction))
						{
							_queue.Dequeue();
						}
					}

					// The method has been called successfully without exceptions, 
					// repeat the following until the queue is empty.
                    _isCommunicating = false;
				}
				catch (Exception)
				{
					// Something went wrong while invoking the method.
					// Set the timer and do the method call again after specified time.
					if (_timer == null)
					{
						// Created only once; later failures reuse the running timer, which keeps
						// firing every _repeatInterval milliseconds until the queue empties or
						// Clear disposes it.
						_timer = new Timer(_repeatInterval);
						_timer.Elapsed += (sender, args) => Dequeue();
						_timer.Enabled = true;
					}
					_isCommunicating = false;
					return;
				}
			}
			// Runs again after a success so the next queued call starts at once; this recursion
			// continues until the queue is empty or a call throws.
			Dequeue();
		} 

		#endregion
	}
}
