// Stand-in for the database download server, which no machine here reaches. It listens on a URL
// prefix on 127.0.0.1 and answers a GET whose token is the accepted one and whose file names an
// archive <file>.zip in its folder with that archive's bytes; any other request gets a short
// plain-text refusal with status 200, which the download jobs take as a failed download.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace DownloadServer
{
    public static class Program
    {
        // mono DownloadServer.exe <URL prefix> <accepted token> <folder of archives>
        public static void Main(string[] args)
        {
            Start(args[0], args[1], args[2]);
            Console.WriteLine("Serving " + args[2] + " at " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(string prefix, string token, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        Answer(listener.GetContext(), token, folder);
                }
                catch (Exception) when (!listener.IsListening)
                {
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string token, string folder)
        {
            var query = context.Request.QueryString;
            string archive = Path.Combine(folder, Path.GetFileName(query["file"] ?? "") + ".zip");
            byte[] body;
            if (context.Request.HttpMethod == "GET" && query["token"] == token && File.Exists(archive))
            {
                body = File.ReadAllBytes(archive);
                context.Response.ContentType = "application/zip";
            }
            else
            {
                body = Encoding.ASCII.GetBytes("Download refused: unknown token or file.");
                context.Response.ContentType = "text/plain";
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
