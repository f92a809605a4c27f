/*
 * Wraps JSON messages from an antivirus component in typed views and turns raw event strings into
 * them. Update, QuarantineItems and ProductStatus keep the parsed JObject and read fields through
 * JsonClassHelper only when a property is accessed. The array and the nested object are cached
 * after their first non-null read. AVDefenderEventsProcessor is one shared instance whose parse
 * methods log the raw input, build the matching wrapper, and return null instead of throwing when
 * construction fails. The scan summary differs: it is read as XML into ScanSession.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace dradaria.agent.AVDefenderUtil
{
    /// <summary>
    /// Strongly typed object that represents a Json object.
    /// </summary>
    public class Update
    {
        private JObject __jobject;

        /// <summary>
        /// JObject.Parse throws on malformed text or on a root that is not an object, such as an
        /// array, so a bad string fails here before any property is read.
        /// </summary>
        public Update(string json) : this(JObject.Parse(json))
        {
        }

        public Update(JObject obj)
        {
            __jobject = obj;
        }

        public Int32 error_code
        {
            get
            {
                // This is read again on every access with no caching, so later changes to the
                // wrapped JObject show up here.
                return JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "error_code"));
            }
        }

        public String error_text
        {
            get
            {
                return JsonClassHelper.ReadString(JsonClassHelper.GetJToken<JValue>(__jobject, "error_text"));
            }
        }
    } // class Update

    /// <summary>
    /// Strongly typed object that represents a Json object.
    /// </summary>
    public class QuarantineItems
    {
        private JObject __jobject;

        public QuarantineItems(string json) : this(JObject.Parse(json))
        {
        }

        public QuarantineItems(JObject obj)
        {
            __jobject = obj;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private QuarantineItem[] _items;

        public QuarantineItem[] Items
        {
            get
            {
                if (_items == null)
                {
                    // Only a non-null result is cached; if the helper yields null, the lookup runs
                    // again on every access.
                    _items = (QuarantineItem[])JsonClassHelper.ReadArray<QuarantineItem>(JsonClassHelper.GetJToken<JArray>(__jobject, "items"), JsonClassHelper.ReadStronglyTypedObject<QuarantineItem>, typeof(QuarantineItem[]));
                }
                return _items;
            }
        }
    } // class QuarantineItems

    /// <summary>
    /// Strongly typed object that represents a Json object.
    /// </summary>
    public class ProductStatus
    {
        private JObject __jobject;

        public ProductStatus(string json) : this(JObject.Parse(json))
        {
        }

        public ProductStatus(JObject obj)
        {
            __jobject = obj;
        }

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private ProductStatus_Modules _modules;

        public ProductStatus_Modules Modules
        {
            get
            {
                if (_modules == null)
                {
                    // This is cached the same way as Items: a null result is not kept, so it is
                    // retried on the next access.
                    _modules = JsonClassHelper.ReadStronglyTypedObject<ProductStatus_Modules>(JsonClassHelper.GetJToken<JObject>(__jobject, "modules"));
                }
                return _modules;
            }
        }

        public Int32 RebootRequired
        {
            get
            {
                return JsonClassHelper.ReadInteger(JsonClassHelper.GetJToken<JValue>(__jobject, "rebootRequired"));
            }
        }
    } // class ProductStatus	

    public class AVDefenderEventsProcessor
    {

        object dataParserLock = new object();
        /// <summary>
        /// This is created once when the type is initialized, and the private constructor prevents
        /// any other instance.
        /// </summary>
        private static readonly AVDefenderEventsProcessor instance = new AVDefenderEventsProcessor();

        private AVDefenderEventsProcessor() { }

        public static AVDefenderEventsProcessor Instance
        {
            get { return instance; }
        }

        public QuarantineItems ParseQuarantineEventFromJSON(String jsonString)
        {
         
            try
            {
                // The whole payload goes to the console before parsing, so it is logged even when
                // parsing fails.
                Console.WriteLine("Quarantine event: " + jsonString);
                QuarantineItems q = new QuarantineItems(jsonString);
                return q;
            }
            catch (Exception ex)
            {
                // Only errors raised while building the wrapper land here; property reads run
                // later, outside this try, so their errors reach the caller.
                Console.WriteLine(" *** ERROR *** Failed to parse quarantine event from json string. Error: " + ex.Message);
            }
            return null;
        }


        public ProductStatus ParseProductStatusEvent(String productStatusJsonString)
        {

            try
            {
                Console.WriteLine("Product Status Event: " + productStatusJsonString);
                ProductStatus p = new ProductStatus(productStatusJsonString);
                return p;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" *** ERROR *** Failed to parse product status event. " + ex.Message);
            }
            return null;
        }


        public Update ParseUpdateEvent(String updateEventJsonString)
        {
            try
            {
                Console.WriteLine("Update Event Event: " + updateEventJsonString);
                Update u = new Update(updateEventJsonString);
                return u;
            }
            catch (Exception ex)
            {
                Console.WriteLine(" *** ERROR *** Failed to parse update events event. " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Unlike the other parse methods, this has no try block, so malformed JSON throws to the
        /// caller, and nothing is returned.
        /// </summary>
        public void ParseScanLogEvent(String scanLogEvent)
        {
            JObject o = JObject.Parse(scanLogEvent);
        }

        public ScanSession ParseScanSummaryFromJSONString(String scanSummarString)
        {

            try
            {
                Console.WriteLine("Scan Summary string: " + scanSummarString);
                // The string is encoded as UTF-8 before the XML reader decodes the stream.
                byte[] ydata = System.Text.Encoding.UTF8.GetBytes(scanSummarString);
                var stream = new System.IO.MemoryStream(ydata);

                // Despite the method name, the input is deserialized as XML into ScanSession.
                var serializer = new System.Xml.Serialization.XmlSerializer(typeof(ScanSession));
                // DTD declarations are skipped rather than rejected, and with a null resolver no
                // external entity or schema is fetched.
                var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null };
                ScanSession ss = (ScanSession)serializer.Deserialize(System.Xml.XmlReader.Create(stream, settings));
                return ss;
            }
            catch (Exception ex)
            {
                // Any failure, including XML whose root does not match ScanSession, ends here and
                // gives null.
                Console.WriteLine(" *** ERROR *** Failed to parse scan summary. " + ex.Message);
            }
            return null;
        }
    }
} // namespace
