// Stand-in for the web operator (the server that hands ROBOBAK clients their installers): a plain HTTP server
// on 127.0.0.1 that answers every path and query with one file, as application/octet-stream.
// Start: mono WebOperator.exe PORT FILE  (or, in-process, new WebOperator(port, file)).
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace StandIns
{
    public class WebOperator : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_file;

        public WebOperator(int port, string file)
        {
            m_file = file;
            m_listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            m_listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = m_listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                byte[] data = File.ReadAllBytes(m_file);
                context.Response.ContentType = "application/octet-stream";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
                Console.WriteLine("Served " + m_file + " for " + context.Request.RawUrl);
            }
        }

        public void Dispose()
        {
            m_listener.Close();
        }

        public static void Main(string[] args)
        {
            using (new WebOperator(int.Parse(args[0]), args[1]))
            {
                Console.WriteLine("Web operator stand-in on http://127.0.0.1:" + args[0] + "/ serving " + args[1] + "; Ctrl+C stops it.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
