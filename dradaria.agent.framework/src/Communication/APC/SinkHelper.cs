using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Runtime.Remoting.Activation;

namespace dradaria.agent.framework.Communication.APC
{
    #region SinkHelper

    /// <summary>
    /// Helper class for plumbing in the custom sinks
    /// </summary>
    public static class SinkHelper
    {
        /// <summary>
        /// Chains up the custom sink into the standard sink chain
        /// </summary>
        public static BinaryServerFormatterSinkProvider SetupServerSink(BaseCustomSink sink)
        {
            BinaryServerFormatterSinkProvider standardSink = new BinaryServerFormatterSinkProvider();
            CustomServerSinkProvider customSink = new CustomServerSinkProvider(sink);
            IServerChannelSinkProvider chain = standardSink;
            while (true)
            {
                if (chain.Next == null)
                {
                    chain.Next = customSink;
                    break;
                }
                chain = chain.Next;
            }
            return standardSink;
        }

        /// <summary>
        /// Chains up the custom sink into the standard sink chain
        /// </summary>
        public static BinaryClientFormatterSinkProvider SetupClientSink(BaseCustomSink sink)
        {
            BinaryClientFormatterSinkProvider standardSink = new BinaryClientFormatterSinkProvider();
            CustomClientSinkProvider customSink = new CustomClientSinkProvider(sink);
            IClientChannelSinkProvider chain = standardSink;
            while (true)
            {
                if (chain.Next == null)
                {
                    chain.Next = customSink;
                    break;
                }
                chain = chain.Next;
            }
            return standardSink;
        }

        private class CustomServerSinkProvider : IServerChannelSinkProvider
        {
            IServerChannelSinkProvider nextProvider;
            BaseCustomSink sink;

            public IServerChannelSinkProvider Next
            {
                get { return nextProvider; }
                set { nextProvider = value; }
            }

            public IServerChannelSink CreateSink(IChannelReceiver channel)
            {
                // Create the next sink in the chain and convert
                // it to the CustomSink
                sink.SetNextSink(nextProvider.CreateSink(channel));
                return sink;
            }

            public void GetChannelData(IChannelDataStore channelData) { }

            public CustomServerSinkProvider(BaseCustomSink sink)
            {
                this.sink = sink;
            }
        }

        private class CustomClientSinkProvider : IClientChannelSinkProvider
        {
            IClientChannelSinkProvider nextProvider;
            BaseCustomSink sink;

            public IClientChannelSinkProvider Next
            {
                get { return nextProvider; }
                set { nextProvider = value; }
            }

            public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
            {
                // Create the next sink in the chain and put a copy of the
                // CustomSink before it, so each URL keeps its own chain
                return sink.CopyWithNextSink(nextProvider.CreateSink(channel, url, remoteChannelData));
            }

            public void GetChannelData(IChannelDataStore channelData) { }

            public CustomClientSinkProvider(BaseCustomSink sink)
            {
                this.sink = sink;
            }
        }
    }

    #endregion
}
