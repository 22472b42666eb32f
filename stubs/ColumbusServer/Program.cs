// Stand-in for the Columbus server, which can't be had. It answers the token request that
// ColumbusService sends, and serves the files of a folder as the image server behind NextLevelUrl.
// Usage: mono ColumbusServer.exe PORT USER PASSWORD FOLDER
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace ColumbusServer
{
    public static class Program
    {
        private const string AuthPath = "/api/1.1/authentication/token";

        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine($"Columbus stand-in on http://127.0.0.1:{args[0]}/");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Serves on 127.0.0.1 until the listener is stopped.
        /// </summary>
        public static HttpListener Start(int port, string userName, string password, string folder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        Answer(listener.GetContext(), userName, password, folder);
                    }
                    catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException)
                    {
                    }
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string userName, string password, string folder)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            int status = 200;
            byte[] answer;
            if (request.HttpMethod == "POST" && path == AuthPath)
            {
                JObject body;
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
                if ((string)body["userName"] == userName && (string)body["password"] == password)
                {
                    context.Response.ContentType = "application/json";
                    answer = Encoding.UTF8.GetBytes(new JObject { ["token"] = Guid.NewGuid().ToString("N") }.ToString());
                }
                else
                {
                    status = 401;
                    answer = Encoding.UTF8.GetBytes("Invalid user name or password");
                }
            }
            else
            {
                var file = Path.Combine(folder, Uri.UnescapeDataString(path).TrimStart('/'));
                if (request.HttpMethod == "GET" && File.Exists(file))
                {
                    answer = File.ReadAllBytes(file);
                }
                else
                {
                    status = 404;
                    answer = Encoding.UTF8.GetBytes("Not found");
                }
            }
            context.Response.StatusCode = status;
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }
    }
}
