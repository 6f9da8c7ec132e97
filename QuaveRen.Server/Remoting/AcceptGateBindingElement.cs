using System;
using System.Collections.Generic;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;

namespace QuaveRen.Server.Remoting
{
    /// <summary>
    /// Mono's net.tcp listener keeps the channels it has accepted in a list, and walks that list
    /// each time it takes a new connection, while a channel that closes on another thread takes
    /// itself out of it. A walk that meets such a change, or a channel whose socket has just been
    /// cut, throws, and the new connection is dropped unread: its client waits forever. This
    /// element, placed above tcpTransport in a service's binding, takes each channel out of that
    /// list as soon as it is accepted, so that the walk finds none.
    /// </summary>
    public sealed class AcceptGateBindingElement : BindingElement
    {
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
            // The list of Mono's TcpChannelListener (accepted_channels); other listeners have none.
            private readonly ICollection<IDuplexSessionChannel> _accepted;
            private readonly Func<TimeSpan, IDuplexSessionChannel> _accept;

            public Listener( IDefaultCommunicationTimeouts timeouts, IChannelListener<IDuplexSessionChannel> inner )
                : base( timeouts )
            {
                _inner = inner;
                var field = inner.GetType().GetField( "accepted_channels", BindingFlags.Instance | BindingFlags.NonPublic );
                _accepted = field == null ? null : field.GetValue( inner ) as ICollection<IDuplexSessionChannel>;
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
                var channel = _inner.AcceptChannel( timeout );
                if( channel != null && _accepted != null )
                    _accepted.Remove( channel );
                return channel;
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
