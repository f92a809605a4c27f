using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;

namespace dradaria.agent.framework.Communication.APC
{
    /// <summary>
    /// A remoting channel sink that works on either side of a channel: it hands each request to
    /// ProcessRequest before passing it on, and each response to ProcessResponse on its way back.
    /// SinkHelper chains it behind the binary formatter.
    /// </summary>
    public abstract class BaseCustomSink : BaseChannelObjectWithProperties, IServerChannelSink, IClientChannelSink
    {
        private IServerChannelSink nextServerSink;
        private IClientChannelSink nextClientSink;

        /// <summary>
        /// Called by the sink providers with the sink that follows this one in the chain.
        /// </summary>
        public void SetNextSink(object nextSink)
        {
            nextServerSink = nextSink as IServerChannelSink;
            nextClientSink = nextSink as IClientChannelSink;
        }

        /// <summary>
        /// A copy of this sink followed by nextSink: a client channel builds one chain per URL,
        /// and each chain needs its own next sink.
        /// </summary>
        public BaseCustomSink CopyWithNextSink(object nextSink)
        {
            BaseCustomSink copy = (BaseCustomSink)MemberwiseClone();
            copy.SetNextSink(nextSink);
            return copy;
        }

        /// <summary>
        /// Sees (and may change) the request before it goes on; throwing rejects the call.
        /// </summary>
        protected abstract void ProcessRequest(IMessage message, ITransportHeaders headers, ref Stream stream, ref object state);

        /// <summary>
        /// Sees the response on its way back, with the state ProcessRequest left; also called
        /// when the call fails further down the chain. Sinks that only mark requests leave it as
        /// it is.
        /// </summary>
        protected virtual void ProcessResponse(IMessage message, ITransportHeaders headers, ref Stream stream, object state)
        {
            return;
        }

        #region IServerChannelSink

        public IServerChannelSink NextChannelSink
        {
            get { return nextServerSink; }
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            object state = null;
            ProcessRequest(requestMsg, requestHeaders, ref requestStream, ref state);
            sinkStack.Push(this, state);
            ServerProcessing processing;
            try
            {
                processing = nextServerSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
            }
            catch
            {
                Stream noStream = null;
                ProcessResponse(null, null, ref noStream, state);
                throw;
            }
            if (processing == ServerProcessing.Complete)
            {
                sinkStack.Pop(this);
                ProcessResponse(responseMsg, responseHeaders, ref responseStream, state);
            }
            return processing;
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            ProcessResponse(msg, headers, ref stream, state);
            sinkStack.AsyncProcessResponse(msg, headers, stream);
        }

        Stream IServerChannelSink.GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

        #endregion

        #region IClientChannelSink

        IClientChannelSink IClientChannelSink.NextChannelSink
        {
            get { return nextClientSink; }
        }

        public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            object state = null;
            ProcessRequest(msg, requestHeaders, ref requestStream, ref state);
            nextClientSink.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
            ProcessResponse(msg, responseHeaders, ref responseStream, state);
        }

        public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
        {
            object state = null;
            ProcessRequest(msg, headers, ref stream, ref state);
            sinkStack.Push(this, state);
            nextClientSink.AsyncProcessRequest(sinkStack, msg, headers, stream);
        }

        public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
        {
            ProcessResponse(null, headers, ref stream, state);
            sinkStack.AsyncProcessResponse(headers, stream);
        }

        public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
        {
            return null;
        }

        #endregion
    }
}
