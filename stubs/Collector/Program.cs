// Stand-in for the behaviour collector web API, which is not in this repository: an HttpListener at the URL given
// on the command line. POST ubrApi/Behavior/Record with a JSON body is recorded (printed) and answered 200, a body
// that is not JSON 400, any other request 404.
using System;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Collector
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Collecting at " + args[0] + "ubrApi/Behavior/Record");
            Serve(listener, Console.WriteLine);
        }

        /// <summary>
        /// Answers requests until the listener stops, handing each recorded body to record.
        /// </summary>
        public static void Serve(HttpListener listener, Action<string> record)
        {
            var recordPath = new Uri(new Uri(listener.Prefixes.Single()), "ubrApi/Behavior/Record").AbsolutePath;
            while (listener.IsListening)
            {
                var context = listener.GetContext();
                var status = 404;
                if (context.Request.HttpMethod == "POST" && context.Request.Url.AbsolutePath == recordPath)
                {
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    status = 400;
                    try
                    {
                        JToken.Parse(body);
                        record(body);
                        status = 200;
                    }
                    catch (JsonReaderException)
                    {
                    }
                }
                context.Response.StatusCode = status;
                context.Response.Close();
            }
        }
    }
}
