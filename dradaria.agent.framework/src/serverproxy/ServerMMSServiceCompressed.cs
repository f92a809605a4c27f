using System;
using System.Net;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>
    /// Server web service proxy that can compress the requests it sends
    /// and decompress the responses it receives.
    /// </summary>
    public class ServerMMSServiceCompressed : ServerMMSExtended
    {
        /// <summary>
        /// Drives both request compression and response decompression; see the Compress setter.
        /// </summary>
        private bool m_Compress;
        
        /// <summary>
        /// Indicates whether the data to be sent over needs to be compressed
        /// </summary>
        public bool Compress
        {
            set
            {
                m_Compress = value;
                // Reads the getter just after assigning the field, so this mirrors the new value.
                // Compression in both directions stays in step.
                EnableDecompression = Compress;
            }
            get
            {
                return m_Compress;
            }
        }


        /// <summary>
        /// Overrides the GetWebrequest method, it gets the WebRequest from the base class and wraps it inside a GZipWebRequest object. It then returns
        /// the GZipWebRequest object
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest wr = base.GetWebRequest(uri);
            // Every outgoing request is wrapped. The flag is read when the request is created, so
            // changing Compress affects only later calls.
            GZipWebRequest gWr = new GZipWebRequest(wr, m_Compress);

            return gWr;
        }       

        /// <summary>
        /// Default constructor, sets the compress option to false
        /// </summary>
        public ServerMMSServiceCompressed()
        {
            // m_Compress already defaults to false, so this keeps decompression off to match.
            EnableDecompression = false; 
        }

        /// <summary>
        /// sets the compress option based on the value sent in
        /// </summary>
        /// <param name="Compress"></param>
        public ServerMMSServiceCompressed(bool Compress)
        {

            m_Compress = Compress;

            EnableDecompression = Compress; 

        }

    }
}
