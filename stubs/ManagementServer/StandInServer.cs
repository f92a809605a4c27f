// Stands in for the management server: the HTTP host on 127.0.0.1 that serves ServerMMS, ServerEI,
// the BOSH push channel and plain file downloads from the data folder.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace ManagementServer
{
    /// <summary>
    /// Listens on http://127.0.0.1:&lt;port&gt;/ and routes: POST /dms/services/ServerMMS and
    /// /dms/services/ServerEI (SOAP), POST /bosh/bosh/ (push channel), GET of any other path to
    /// the file of the same path under the data folder's files\ (module DLLs by their
    /// DownloadPath, repository files).
    /// </summary>
    public class StandInServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly DataFolder data;
        private readonly MmsService mms;
        private readonly EiService ei;
        private readonly BoshService bosh;
        private Thread acceptThread;

        public StandInServer(int port, string dataFolder)
        {
            this.Port = port;
            this.data = new DataFolder(dataFolder);
            this.mms = new MmsService(this.data);
            this.ei = new EiService(this.data);
            this.bosh = new BoshService(this.data, this.mms);
            this.listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
        }

        public int Port { get; private set; }

        public void Start()
        {
            this.listener.Start();
            this.acceptThread = new Thread(this.Accept) { IsBackground = true, Name = "ManagementServer" };
            this.acceptThread.Start();
            this.data.Log("Listening on http://127.0.0.1:{0}/ with data folder {1}", this.Port, this.data.Root);
        }

        public void Stop()
        {
            this.listener.Close();
        }

        private void Accept()
        {
            while (this.listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = this.listener.GetContext();
                }
                catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException || e is InvalidOperationException)
                {
                    // The listener was closed by Stop.
                    return;
                }
                // Each request gets its own thread: a BOSH poll is held for up to a minute.
                new Thread(() => this.Serve(context)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            try
            {
                if (context.Request.HttpMethod == "POST" && path.Equals("/dms/services/ServerMMS", StringComparison.OrdinalIgnoreCase))
                {
                    this.ServeSoap(context, this.mms.Contract, this.mms.Handle);
                }
                else if (context.Request.HttpMethod == "POST" && path.Equals("/dms/services/ServerEI", StringComparison.OrdinalIgnoreCase))
                {
                    this.ServeSoap(context, this.ei.Contract, this.ei.Handle);
                }
                else if (context.Request.HttpMethod == "POST" && path.TrimEnd('/').Equals("/bosh/bosh", StringComparison.OrdinalIgnoreCase))
                {
                    string answer = this.bosh.Handle(Encoding.UTF8.GetString(ReadBody(context.Request)));
                    Send(context, 200, "text/xml; charset=utf-8", Encoding.UTF8.GetBytes(answer));
                }
                else if (context.Request.HttpMethod == "GET")
                {
                    this.ServeFile(context, path);
                }
                else
                {
                    Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found: " + path));
                }
            }
            catch (Exception e) when (!(e is ThreadAbortException))
            {
                this.data.Log("{0} {1} failed: {2}", context.Request.HttpMethod, path, e);
                try
                {
                    Send(context, 500, "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
                catch (Exception sendError) when (sendError is HttpListenerException || sendError is InvalidOperationException || sendError is ObjectDisposedException)
                {
                    this.data.Log("{0} {1}: the error answer could not be sent: {2}", context.Request.HttpMethod, path, sendError.Message);
                }
            }
        }

        private void ServeSoap(HttpListenerContext context, SoapContract contract, Action<SoapCall> handle)
        {
            byte[] answer;
            int status = 200;
            try
            {
                SoapCall call;
                try
                {
                    call = contract.ReadRequest(ReadBody(context.Request));
                }
                catch (Exception e) when (e is InvalidOperationException || e is XmlException)
                {
                    // XmlSerializer reports a request it cannot read as InvalidOperationException.
                    throw new SoapFault("Client", "Unreadable request: " + (e.InnerException ?? e).Message);
                }
                handle(call);
                answer = SoapContract.WriteResponse(call);
            }
            catch (SoapFault fault)
            {
                this.data.Log("Fault {0}: {1}", fault.Code, fault.Message);
                answer = SoapContract.WriteFault(fault);
                status = 500;
            }
            catch (IOException e)
            {
                this.data.Log("Data folder error: {0}", e);
                answer = SoapContract.WriteFault(new SoapFault("Server", "5000 " + e.Message));
                status = 500;
            }
            string acceptEncoding = context.Request.Headers["Accept-Encoding"] ?? string.Empty;
            if (acceptEncoding.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                MemoryStream compressed = new MemoryStream();
                using (GZipStream gzip = new GZipStream(compressed, CompressionMode.Compress))
                {
                    gzip.Write(answer, 0, answer.Length);
                }
                answer = compressed.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            Send(context, status, "text/xml; charset=utf-8", answer);
        }

        private void ServeFile(HttpListenerContext context, string path)
        {
            string filesRoot = Path.Combine(this.data.Root, "files");
            string file = Path.GetFullPath(Path.Combine(filesRoot, Uri.UnescapeDataString(path).TrimStart('/')));
            if (!file.StartsWith(filesRoot + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(file))
            {
                this.data.Log("GET {0} not found", path);
                Send(context, 404, "text/plain", Encoding.UTF8.GetBytes("Not found: " + path));
                return;
            }
            this.data.Log("GET {0}", path);
            Send(context, 200, "application/octet-stream", File.ReadAllBytes(file));
        }

        /// <summary>
        /// The request body, unpacked when the agent sent it gzip-compressed.
        /// </summary>
        private static byte[] ReadBody(HttpListenerRequest request)
        {
            Stream input = request.InputStream;
            if (string.Equals(request.Headers["Content-Encoding"], "gzip", StringComparison.OrdinalIgnoreCase))
            {
                input = new GZipStream(input, CompressionMode.Decompress);
            }
            using (MemoryStream body = new MemoryStream())
            {
                input.CopyTo(body);
                return body.ToArray();
            }
        }

        private static void Send(HttpListenerContext context, int status, string contentType, byte[] content)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = content.Length;
            context.Response.OutputStream.Write(content, 0, content.Length);
            context.Response.OutputStream.Close();
        }
    }
}
