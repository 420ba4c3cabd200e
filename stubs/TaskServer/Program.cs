// Stand-in for the task manager server's JSON-RPC endpoint, written for run-all alone; not part
// of the program. It serves only the method runAll, running one of its pending tasks a call.
using System;
using System.IO;
using System.Net;
using System.Text;

namespace TaskServer
{
    class Program
    {
        // Usage: TaskServer <prefix> <token> <pending tasks>, e.g. http://127.0.0.1:5080/ stub-token 3
        static void Main(string[] args)
        {
            string token = args[1];
            int pending = Int32.Parse(args[2]);
            int ran = 0;

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("listening on " + args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                StreamReader reader = new StreamReader(context.Request.InputStream);
                string body = reader.ReadToEnd();
                reader.Close();

                string json;
                if (context.Request.Headers["Authorization"] != "ApplicationToken " + token) {
                    json = _error(-32000, "invalid authToken");
                } else if (!body.Contains("\"method\":\"runAll\"")) {
                    json = _error(-32601, "method not found, only runAll is served");
                } else {
                    if (ran < pending) {
                        ++ran;
                        Console.WriteLine("ran task " + ran + " of " + pending);
                    }
                    // 1 while tasks still wait, 0 when none do
                    json = "{\"jsonrpc\":\"2.0\",\"result\":" + (ran < pending ? 1 : 0) + ",\"error\":null,\"id\":null}";
                }

                byte[] data = Encoding.UTF8.GetBytes(json);
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        private static string _error(int code, string message)
        {
            return "{\"jsonrpc\":\"2.0\",\"result\":null,\"error\":{\"code\":" + code
                + ",\"message\":\"" + message + "\"},\"id\":null}";
        }
    }
}
