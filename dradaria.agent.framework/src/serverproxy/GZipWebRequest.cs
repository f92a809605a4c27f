using System;
using System.Net;
using System.IO;
using System.IO.Compression;
using System.Xml;
using System.Xml.XPath;
using System.Web.Services.Protocols;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// This Class allows the .NET proxy class to do on-the-fly compression (GZIP) of the request
    /// and seamless (transparent decompression of server side gzipped response.
    /// 
    /// == How to use this class ==
    /// Modify the proxy class to overide GetWebRequest like this:
    /// 
    /// protected override WebRequest GetWebRequest(Uri uri)
    /// {
    ///     // wrap webrequest into a webrequest that get a response that has
    ///     //   server gzipped content that is transparently decompressed
    ///     WebRequest wrappedRequest = base.GetWebRequest( uri );
    ///     GZipWebRequest gzipRequest = new GZipWebRequest( wrappedRequest );
    /// 
    ///     // this scheme instructs the proxy to gzip the request on-the-fly
    ///     this.UseCompression = true;
    /// 
    ///     // return the gzipped request
    ///     return gzipRequest;
    /// }
    /// </summary>
    public class GZipWebRequest : WebRequest
    {
        private bool m_Compressed;              // whether to compress current request
        private WebRequest m_WrappedRequest;    // HttpWebRequest
        private Stream m_RequestStream;

        /// <summary>
        /// Construction copies wrapped request and overides content encoding header info
        /// </summary>
        /// <param name="wrappedRequest"></param>
        public GZipWebRequest(WebRequest wrappedRequest)
            : this(wrappedRequest, false)
        {
        }


        public GZipWebRequest(WebRequest WrappedRequest, bool Compressed)
        {
            m_WrappedRequest = WrappedRequest;
            m_Compressed = Compressed;
            if (Compressed)
                m_WrappedRequest.Headers["Content-Encoding"] = "gzip";
        }

        #region All the rest are just wrapped functions and properties
        public override string Method
        {
            get
            {
                return m_WrappedRequest.Method;
            }
            set
            {
                m_WrappedRequest.Method = value;
            }
        }

        public override Uri RequestUri
        {
            get
            {
                return m_WrappedRequest.RequestUri;
            }
        }

        public override WebHeaderCollection Headers
        {
            get
            {
                return m_WrappedRequest.Headers;
            }
            set
            {
                m_WrappedRequest.Headers = value;
            }
        }

        public override long ContentLength
        {
            get
            {
                return m_WrappedRequest.ContentLength;
            }
            set
            {
                m_WrappedRequest.ContentLength = value;
            }
        }

        public override string ContentType
        {
            get
            {
                return m_WrappedRequest.ContentType;
            }
            set
            {
                m_WrappedRequest.ContentType = value;
            }
        }

        public override ICredentials Credentials
        {
            get
            {
                return m_WrappedRequest.Credentials;
            }
            set
            {
                m_WrappedRequest.Credentials = value;
            }
        }

        public override bool PreAuthenticate
        {
            get
            {
                return m_WrappedRequest.PreAuthenticate;
            }
            set
            {
                m_WrappedRequest.PreAuthenticate = value;
            }
        }

        public override Stream GetRequestStream()
        {
            return WrappedRequestStream(m_WrappedRequest.GetRequestStream());
        }

        public override IAsyncResult BeginGetRequestStream(AsyncCallback callback, object state)
        {
            return m_WrappedRequest.BeginGetRequestStream(callback, state);
        }


        //
        // public override Stream EndGetRequestStream(IAsyncResult asyncResult)
        //
        // ACTION: Initializes the RequestStream (via WrappedRequestStream) prior to
        //  the framework finishing the BeginGetRequestStream; so callers
        //  can write to this stream.
        //
        public override Stream EndGetRequestStream(IAsyncResult asyncResult)
        {
            return WrappedRequestStream(m_WrappedRequest.EndGetRequestStream(asyncResult));
        }

        //
        // private Stream WrappedRequestStream(Stream requestStream)
        //
        // ACTION: Initializes the RequestStream. The first time this is called, the
        //  RequestStream is set to a Stream that will compress when writing to. 
        //
        private Stream WrappedRequestStream(Stream requestStream)
        {
            if (m_RequestStream == null)
            {
                m_RequestStream = requestStream;
                // if the flag is on, compress the inbound stream into an outbound stream
                //  that is assigned to m_RequestStream.
                if (m_Compressed)
                    m_RequestStream = new GZipStream(m_RequestStream, CompressionMode.Compress);
            }
            return m_RequestStream;
        }

        /// <summary>
        /// do not dispose the response until the end.
        /// </summary>
        /// <returns></returns>
        public override WebResponse GetResponse()
        {
            WebResponse response = null;
            HttpWebResponse errorResponse = null;
            try
            {
                response = m_WrappedRequest.GetResponse();
            }
            catch (WebException we)
            {
                errorResponse = (HttpWebResponse)we.Response;

                //Will throw the original WebException if the response is null
                if (errorResponse == null)
                    throw;

                using (HttpWebResponse errRes = errorResponse)
                {
                    using (Stream getResponseStreamFromWebError = errorResponse.GetResponseStream())
                    {
                        XmlReaderSettings readerSettings = new XmlReaderSettings();
                        readerSettings.DtdProcessing = DtdProcessing.Prohibit;
                        readerSettings.XmlResolver = null;
                        XPathDocument xPathDoc;
                        try
                        {
                            xPathDoc = new XPathDocument(XmlReader.Create(getResponseStreamFromWebError, readerSettings));
                        }
                        catch (XmlException)
                        {
                            //The error body is not XML, so keep the original WebException
                            throw we;
                        }
                        XPathNavigator xPathNav = xPathDoc.CreateNavigator();
                        XPathNodeIterator faultStringXPath = xPathNav.Select(FAULT_STRING_XPATH_EXPRESSION);
                        string faultString = "";
                        if (faultStringXPath.MoveNext())
                        {
                            XPathNavigator faultStringXPathData = faultStringXPath.Current;
                            faultString = faultStringXPathData.InnerXml;
                        }
                        SoapException soapEx = new SoapException(faultString, SoapException.ServerFaultCode, RequestUri.AbsoluteUri);
                        //We're actually creating a new SOAP exception here and throwing it, effectively swallowing the original
                        throw soapEx;
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
            return response;
        }

        private static readonly XPathExpression FAULT_STRING_XPATH_EXPRESSION = XPathExpression.Compile("//faultstring");
        #endregion
    }
}
