// Stand-in for WSDualHttpBinding under Mono, not the framework's own binding: Mono's
// CreateBindingElements throws NotImplementedException. It carries the same duplex session
// over Mono's TCP transport with binary encoding, one port above the http address's port,
// since the service's WSDL page holds the http port itself.
using System.ServiceModel.Channels;

namespace System.ServiceModel
{
    public class WSDualHttpBinding : Binding
    {
        public override string Scheme { get { return "http"; } }

        public override BindingElementCollection CreateBindingElements()
        {
            // The framework's WSDualHttpBinding builds a text-encoded http transport with
            // reliable-session and composite-duplex elements and honours its security settings;
            // this stub ignores all of its properties and always returns these two elements.
            return new BindingElementCollection { new BinaryMessageEncodingBindingElement(), new ShiftedTcpTransport() };
        }

        static Uri NextPort(Uri uri)
        {
            return new UriBuilder(uri) { Port = uri.Port + 1 }.Uri;
        }

        class ShiftedTcpTransport : TcpTransportBindingElement
        {
            public ShiftedTcpTransport() { }
            ShiftedTcpTransport(ShiftedTcpTransport source) : base(source) { }

            public override string Scheme { get { return "http"; } }

            public override BindingElement Clone() { return new ShiftedTcpTransport(this); }

            public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
            {
                context.ListenUriBaseAddress = NextPort(context.ListenUriBaseAddress);
                return base.BuildChannelListener<TChannel>(context);
            }

            public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
            {
                return new ShiftedFactory<TChannel>(base.BuildChannelFactory<TChannel>(context));
            }
        }

        class ShiftedFactory<TChannel> : ChannelFactoryBase<TChannel>
        {
            readonly IChannelFactory<TChannel> inner;

            public ShiftedFactory(IChannelFactory<TChannel> inner) { this.inner = inner; }

            protected override TChannel OnCreateChannel(EndpointAddress address, Uri via)
            {
                // The framework's tcp factory dials the via address as given, while this one dials
                // one port higher, to match the listener's shifted base address.
                return inner.CreateChannel(address, NextPort(via));
            }

            protected override void OnOpen(TimeSpan timeout) { inner.Open(timeout); }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return inner.BeginOpen(timeout, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result) { inner.EndOpen(result); }

            protected override void OnClose(TimeSpan timeout)
            {
                base.OnClose(timeout);
                inner.Close(timeout);
            }
        }
    }
}
