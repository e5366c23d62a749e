/*
 * A small local HTTP endpoint that takes print jobs as JSON in POST bodies and hands them to the
 * main window's print routine. start_postec stores the print queue, copy count and PDF name in
 * static fields, then starts a dedicated thread that opens an HttpListener on the given prefix and
 * blocks on HandleIncomingConnections. stop_postec clears runServer and closes the listener, which
 * ends the pending wait for a request and so ends that thread. Every request gets a short
 * plain-text answer, "TRUE" or "FALSE", except OPTIONS preflight, which gets CORS headers and an
 * empty body.
 */
using System;
using System.Net;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Printing;
using Newtonsoft.Json;
using System.Runtime;

namespace GalneNo
{
    public static class HttpServer
    {
        /// <summary>
        /// The same encoding is used to read request bodies and to encode every reply.
        /// </summary>
        public static Encoding myencoding = Encoding.UTF8;
        public static HttpListener listener = null;
        public static Task listenTask = null;
        /// <summary>
        /// Default prefix, replaced by start_postec before the listener starts; HttpListener
        /// requires a prefix to end with a slash.
        /// </summary>
        public static String url = "http://localhost:8000/";
        /// <summary>
        /// PQ and copy are passed unchanged to MainWindow.mw.Print for every job this server
        /// accepts.
        /// </summary>
        public static PrintQueue PQ = null;
        public static Int32? copy = 1;

        public static int pageViews = 0;
        /// <summary>
        /// Incremented once per request on the listener thread, only for the console log.
        /// </summary>
        public static int requestCount = 0;
        public static string pageData =
            "<!DOCTYPE><html>" +
            "  <head>" +
            "    <title>HttpListener Example</title>" +
            "  </head>" +
            "  <body>" +
            "    <p>Page Views: {0}</p>" +
            "    <form method=\"post\" action=\"shutdown\">" +
            "      <input type=\"submit\" value=\"Shutdown\" {1}>" +
            "    </form>" +
            "  </body>" +
            "</html>";

        /// <summary>
        /// Loop condition for HandleIncomingConnections, and the flag the server thread reads to
        /// tell a deliberate stop from a real failure.
        /// </summary>
        public static bool runServer { get; set; } = false;

        public static Thread postec_commands = null;
        /// <summary>
        /// Base name for a PDF copy; each job gets its own timestamped variant of it.
        /// </summary>
        public static string pdf_name;
        
        /// <summary>
        /// Settings are stored before the thread starts, so the request handler reads them from the
        /// static fields.
        /// </summary>
        public static void start_postec(String _url, PrintQueue pq, int? _copy, String _pdf_name)
        {
            runServer = true;
            url = _url;
            PQ = pq;
            copy = _copy;
            pdf_name = _pdf_name;

            // A separate thread is used because the handler task is waited on synchronously below,
            // and the caller must not be blocked.
            postec_commands = new Thread(() =>
            {
                try
                {
                    // Create a listener.
                    listener = new HttpListener();
                    // Add the prefixes.
                    listener.Prefixes.Add(url);
                    listener.Start();
                    runServer = true;
                    Console.WriteLine("Listening for connections on {0}", url);
                    try
                    {
                        // Handle requests
                        listenTask = HandleIncomingConnections();
                        // GetResult blocks this thread until the loop ends and rethrows the task's
                        // exception itself rather than wrapped in an AggregateException.
                        listenTask.GetAwaiter().GetResult();
                    }
                    catch (Exception e)
                    {
                        // Closing the listener in stop_postec ends the wait for a request; any other
                        // failure is logged.
                        if (runServer)
                            GalneNo.Log.Write(e);
                    }

                    // Close the listener
                    try
                    {
                        // The listener is closed on a normal exit too; any error from Close is
                        // ignored.
                        if (postec_commands != null)
                        {
                            try
                            {
                                listener.Close();
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        GalneNo.Log.Write(e);
                        return;
                    }
                }
                catch (Exception e)
                {
                    GalneNo.Log.Write(e);
                }
            });
            postec_commands.Start();
        }

        /// <summary>
        /// Clearing runServer before Close makes the server thread treat the resulting exception as
        /// a stop and not log it.
        /// </summary>
        public static void stop_postec()
        {
            try
            {
                runServer = false;
                // Closing the listener ends the wait for a request, and with it the server thread.
                if (listener != null)
                    listener.Close();

                Console.WriteLine("Close for connections on {0}", url);
            }
            catch (Exception e)
            {
                GalneNo.Log.Write(e);
            }
        }


        /// <summary>
        /// Returns null when there is no body, which the caller treats as an invalid request; the
        /// whole body is read as UTF-8, whatever charset the client declares.
        /// </summary>
        public static string GetRequestPostData(HttpListenerRequest request)
        {
            if (!request.HasEntityBody)
            {
                return null;
            }
            using (System.IO.Stream body = request.InputStream) // here we have data
            {
                using (var reader = new System.IO.StreamReader(body, myencoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }


        public static async Task HandleIncomingConnections()
        {
            // runServer is checked only between requests; a stop during the wait works through the
            // listener being closed.
            while (runServer)
            {
                // Will wait here until we hear from a connection
                HttpListenerContext ctx = await listener.GetContextAsync();

                // Peel out the requests and response objects
                HttpListenerRequest req = ctx.Request;
                HttpListenerResponse resp = ctx.Response;

                // A request that fails (e.g. the client leaves while the reply is written) is
                // logged and dropped; the server goes on with the next one.
                try
                {
                    // Print out some info about the request
                    Console.WriteLine("Request #: {0}", ++requestCount);
                    Console.WriteLine(req.Url.ToString());
                    Console.WriteLine(req.HttpMethod);
                    Console.WriteLine(req.UserHostName);
                    Console.WriteLine(req.UserAgent);
                    Console.WriteLine();

                    // A POST without a body gets the last branch's answer, as any other wrong request.
                    String body = req.HttpMethod == "POST" ? GetRequestPostData(req) : null;
                    // A missing or empty body falls through to the OPTIONS check and then to the
                    // error answer.
                    if (body != null && !body.Equals(""))
                    {
                        try
                        {
                            byte[] data_resp = null;
                            // While a print is running the request is refused at once with "FALSE"
                            // and the loop moves to the next request; jobs are not queued.
                            if (c_reader.PreviewElement.print_pelem.print_go)
                            {
                                Console.WriteLine("Печать занята");
                                data_resp = myencoding.GetBytes("FALSE");
                                resp.ContentType = "text/html";
                                resp.ContentEncoding = myencoding;
                                resp.ContentLength64 = data_resp.Length;
                                await resp.OutputStream.WriteAsync(data_resp, 0, data_resp.Length);
                                resp.Close();
                                continue;
                            }
                            else
                            {
                                Console.WriteLine("Начинаем печатать:");
                                Console.WriteLine(body);

                                // A body that is not valid JSON for this type throws here and is
                                // answered "FALSE" by the catch below.
                                WpfUtils.JsonServerMsg msg = JsonConvert.DeserializeObject<WpfUtils.JsonServerMsg>(body);
                            
                                // Printing runs on the WPF UI thread; Invoke waits until the
                                // delegate finishes and rethrows its exceptions here, so the reply
                                // is sent only after Print has returned.
                                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                {
                                    string pdf_name_tmp = null;
                                    if (pdf_name != null)
                                    {
                                        try
                                        {
                                            // Text before the first ".pdf" is kept and a timestamp
                                            // added, e.g. "label.pdf" becomes
                                            // "label_dd_MM_yy__HH_mm_ss.pdf" with the current
                                            // time; a name without ".pdf" is kept whole and gets
                                            // the suffix.
                                            pdf_name_tmp = pdf_name.Split(".pdf")[0];
                                            pdf_name_tmp = pdf_name_tmp + "_" + DateTime.Now.ToString("dd_MM_yy__HH_mm_ss") + ".pdf";
                                        }
                                        catch (Exception)
                                        {
                                            // Leaves only the delegate, so this job is not
                                            // printed.
                                            return;
                                        }
                                    }

                                    // pdf_name_tmp stays null when no PDF name was given at start.
                                    MainWindow.mw.Print(PQ, 0, 1, copy, msg, pdf_name_tmp, null);
                                });
                            }

                            // Reached once the dispatcher call has returned without an exception.
                            data_resp = myencoding.GetBytes("TRUE");
                            resp.ContentType = "text/html";
                            resp.ContentEncoding = myencoding;
                            resp.ContentLength64 = data_resp.Length;
                            await resp.OutputStream.WriteAsync(data_resp, 0, data_resp.Length);
                            resp.Close();
                        }
                        catch (Exception ex)
                        {
                            GalneNo.Log.Write(ex);
                            Console.WriteLine("Неверный запрос");
                            byte[] data_err = myencoding.GetBytes("FALSE");
                            resp.ContentType = "text/html";
                            resp.ContentEncoding = myencoding;
                            resp.ContentLength64 = data_err.Length;
                            await resp.OutputStream.WriteAsync(data_err, 0, data_err.Length);
                            resp.Close();
                        }
                    }
                    else if (req.HttpMethod == "OPTIONS")
                    {
                        // Preflight answer that lets a browser page send requests to this local
                        // server; only the methods listed here are advertised.
                        resp.AddHeader("Access-Control-Allow-Private-Network", "true");
                        resp.AddHeader("Access-Control-Allow-Methods", "POST, GET, OPTIONS");
                        resp.StatusCode = (int)HttpStatusCode.OK;
                        byte[] data = myencoding.GetBytes(String.Empty);
                        resp.ContentEncoding = myencoding;
                        resp.ContentLength64 = data.Length;
                        await resp.OutputStream.WriteAsync(data, 0, data.Length);
                        resp.Close();
                    }
                    else
                    {
                        // Any other method, or a POST with no body, is answered "FALSE".
                        Console.WriteLine("Неверный запрос");

                        // Write the response info
                        byte[] data_err = myencoding.GetBytes("FALSE");
                        resp.ContentType = "text/html";
                        resp.ContentEncoding = myencoding;
                        resp.ContentLength64 = data_err.Length;
                        await resp.OutputStream.WriteAsync(data_err, 0, data_err.Length);
                        resp.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Abort drops the connection without a reply; the loop then waits for the next
                    // request.
                    GalneNo.Log.Write(ex);
                    resp.Abort();
                }
            }
        }
    }
}
