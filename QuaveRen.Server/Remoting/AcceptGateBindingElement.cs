using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.Threading;

namespace QuaveRen.Server.Remoting
{
    /// <summary>
    /// Mono's net.tcp listener walks the list of its open channels each time it takes a new
    /// connection, while a channel that closes on another thread takes itself out of that list;
    /// when the two meet, the walk throws and the new connection is dropped unread, and its client
    /// waits forever. This element, placed above tcpTransport in a service's binding, closes the
    /// transport's channels only between the listener's waits for a connection, which last at most
    /// <see cref="Wait"/> each (a connection that arrives wakes the wait at once).
    /// </summary>
    public sealed class AcceptGateBindingElement : BindingElement
    {
        private static readonly TimeSpan Wait = TimeSpan.FromMilliseconds( 100 );

        public override BindingElement Clone()
        {
            return new AcceptGateBindingElement();
        }

        public override T GetProperty<T>( BindingContext context )
        {
            return context.GetInnerProperty<T>();
        }

        public override bool CanBuildChannelListener<TChannel>( BindingContext context )
        {
            return context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>( BindingContext context )
        {
            var inner = context.BuildInnerChannelListener<TChannel>();
            if( typeof(TChannel) != typeof(IDuplexSessionChannel) )
                return inner;
            return (IChannelListener<TChannel>)(object)new Listener( context.Binding, (IChannelListener<IDuplexSessionChannel>)inner );
        }

        private sealed class Listener : ChannelListenerBase<IDuplexSessionChannel>
        {
            private readonly IChannelListener<IDuplexSessionChannel> _inner;
            // The waits for a connection read under it; closes write, so that a waiting close goes first.
            private readonly ReaderWriterLockSlim _gate = new ReaderWriterLockSlim();
            private readonly Func<TimeSpan, IDuplexSessionChannel> _accept;

            public Listener( IDefaultCommunicationTimeouts timeouts, IChannelListener<IDuplexSessionChannel> inner )
                : base( timeouts )
            {
                _inner = inner;
                _accept = OnAcceptChannel;
            }

            public override Uri Uri
            {
                get { return _inner.Uri; }
            }

            public override T GetProperty<T>()
            {
                return _inner.GetProperty<T>() ?? base.GetProperty<T>();
            }

            protected override IDuplexSessionChannel OnAcceptChannel( TimeSpan timeout )
            {
                var watch = Stopwatch.StartNew();
                while( true )
                {
                    var left = timeout - watch.Elapsed;
                    if( left <= TimeSpan.Zero )
                        return null;
                    IDuplexSessionChannel channel;
                    _gate.EnterReadLock();
                    try
                    {
                        channel = _inner.AcceptChannel( left < Wait ? left : Wait );
                    }
                    finally
                    {
                        _gate.ExitReadLock();
                    }
                    if( channel != null )
                        return new Channel( this, channel );
                    if( _inner.State != CommunicationState.Opened )
                        return null;
                }
            }

            /// <summary>Closes (or, with a zero timeout, aborts) the transport's channel between two waits.</summary>
            internal void Close( IDuplexSessionChannel channel, TimeSpan timeout )
            {
                _gate.EnterWriteLock();
                try
                {
                    if( timeout == TimeSpan.Zero )
                    {
                        channel.Abort();
                        return;
                    }
                    try
                    {
                        channel.Close( timeout );
                    }
                    catch
                    {
                        // Aborted, it leaves the listener's list all the same.
                        channel.Abort();
                        throw;
                    }
                }
                finally
                {
                    _gate.ExitWriteLock();
                }
            }

            protected override IAsyncResult OnBeginAcceptChannel( TimeSpan timeout, AsyncCallback callback, object state )
            {
                return _accept.BeginInvoke( timeout, callback, state );
            }

            protected override IDuplexSessionChannel OnEndAcceptChannel( IAsyncResult result )
            {
                return _accept.EndInvoke( result );
            }

            protected override bool OnWaitForChannel( TimeSpan timeout )
            {
                return _inner.WaitForChannel( timeout );
            }

            protected override IAsyncResult OnBeginWaitForChannel( TimeSpan timeout, AsyncCallback callback, object state )
            {
                return _inner.BeginWaitForChannel( timeout, callback, state );
            }

            protected override bool OnEndWaitForChannel( IAsyncResult result )
            {
                return _inner.EndWaitForChannel( result );
            }

            protected override void OnOpen( TimeSpan timeout )
            {
                _inner.Open( timeout );
            }

            protected override IAsyncResult OnBeginOpen( TimeSpan timeout, AsyncCallback callback, object state )
            {
                return _inner.BeginOpen( timeout, callback, state );
            }

            protected override void OnEndOpen( IAsyncResult result )
            {
                _inner.EndOpen( result );
            }

            protected override void OnClose( TimeSpan timeout )
            {
                _inner.Close( timeout );
            }

            protected override IAsyncResult OnBeginClose( TimeSpan timeout, AsyncCallback callback, object state )
            {
                return _inner.BeginClose( timeout, callback, state );
            }

            protected override void OnEndClose( IAsyncResult result )
            {
                _inner.EndClose( result );
            }

            protected override void OnAbort()
            {
                _inner.Abort();
            }
        }

        /// <summary>The transport's channel, closed through the listener's gate.</summary>
        private sealed class Channel : ChannelBase, IDuplexSessionChannel
        {
            private readonly Listener _listener;
            private readonly IDuplexSessionChannel _inner;
            private readonly Action<TimeSpan> _close;

            public Channel( Listener listener, IDuplexSessionChannel inner )
                : base( listener )
            {
                _listener = listener;
                _inner = inner;
                _close = OnClose;
            }

            public IDuplexSession Session { get { return _inner.Session; } }
            public EndpointAddress LocalAddress { get { return _inner.LocalAddress; } }
            public EndpointAddress RemoteAddress { get { return _inner.RemoteAddress; } }
            public Uri Via { get { return _inner.Via; } }

            public override T GetProperty<T>()
            {
                return _inner.GetProperty<T>() ?? base.GetProperty<T>();
            }

            public Message Receive() { return _inner.Receive(); }
            public Message Receive( TimeSpan timeout ) { return _inner.Receive( timeout ); }
            public IAsyncResult BeginReceive( AsyncCallback callback, object state ) { return _inner.BeginReceive( callback, state ); }
            public IAsyncResult BeginReceive( TimeSpan timeout, AsyncCallback callback, object state ) { return _inner.BeginReceive( timeout, callback, state ); }
            public Message EndReceive( IAsyncResult result ) { return _inner.EndReceive( result ); }
            public bool TryReceive( TimeSpan timeout, out Message message ) { return _inner.TryReceive( timeout, out message ); }
            public IAsyncResult BeginTryReceive( TimeSpan timeout, AsyncCallback callback, object state ) { return _inner.BeginTryReceive( timeout, callback, state ); }
            public bool EndTryReceive( IAsyncResult result, out Message message ) { return _inner.EndTryReceive( result, out message ); }
            public bool WaitForMessage( TimeSpan timeout ) { return _inner.WaitForMessage( timeout ); }
            public IAsyncResult BeginWaitForMessage( TimeSpan timeout, AsyncCallback callback, object state ) { return _inner.BeginWaitForMessage( timeout, callback, state ); }
            public bool EndWaitForMessage( IAsyncResult result ) { return _inner.EndWaitForMessage( result ); }
            public void Send( Message message ) { _inner.Send( message ); }
            public void Send( Message message, TimeSpan timeout ) { _inner.Send( message, timeout ); }
            public IAsyncResult BeginSend( Message message, AsyncCallback callback, object state ) { return _inner.BeginSend( message, callback, state ); }
            public IAsyncResult BeginSend( Message message, TimeSpan timeout, AsyncCallback callback, object state ) { return _inner.BeginSend( message, timeout, callback, state ); }
            public void EndSend( IAsyncResult result ) { _inner.EndSend( result ); }

            protected override void OnOpen( TimeSpan timeout ) { _inner.Open( timeout ); }
            protected override IAsyncResult OnBeginOpen( TimeSpan timeout, AsyncCallback callback, object state ) { return _inner.BeginOpen( timeout, callback, state ); }
            protected override void OnEndOpen( IAsyncResult result ) { _inner.EndOpen( result ); }
            protected override void OnClose( TimeSpan timeout ) { _listener.Close( _inner, timeout ); }
            protected override IAsyncResult OnBeginClose( TimeSpan timeout, AsyncCallback callback, object state ) { return _close.BeginInvoke( timeout, callback, state ); }
            protected override void OnEndClose( IAsyncResult result ) { _close.EndInvoke( result ); }
            protected override void OnAbort() { _listener.Close( _inner, TimeSpan.Zero ); }
        }
    }

    /// <summary>The acceptGate element of a custom binding in a config file.</summary>
    public sealed class AcceptGateElement : BindingElementExtensionElement
    {
        public override Type BindingElementType
        {
            get { return typeof(AcceptGateBindingElement); }
        }

        protected override BindingElement CreateBindingElement()
        {
            return new AcceptGateBindingElement();
        }
    }
}
