// Stand-in for the hardware-check web app, which these machines can't reach: POST /api/scan
// with a JSON object prints the scan and answers {"id": N}, N counting the accepted scans.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace HardwareCheck {
    public static class Program {
        // The argument is the prefix to listen on: http://127.0.0.1:8080/
        public static void Main(string[] args) {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            int scans = 0;
            while (true) {
                HttpListenerContext context = listener.GetContext();
                int status = 200;
                string answer;
                HttpListenerRequest request = context.Request;
                if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/api/scan") {
                    status = 404;
                    answer = "{\"error\": \"not found\"}";
                } else {
                    string body;
                    using (var r = new StreamReader(request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
                    object scan = null;
                    try { scan = new JavaScriptSerializer().DeserializeObject(body); } catch (Exception) { }
                    if (scan is Dictionary<string, object>) {
                        Console.WriteLine(body);
                        answer = "{\"id\": " + ++scans + "}";
                    } else {
                        status = 400;
                        answer = "{\"error\": \"the body is not a JSON object\"}";
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
