// ServiceWeb start-up: stand-in of the service's web API and log servers on 127.0.0.1.
//   mono ServiceWeb.exe [--port 8080] [--log-port 10001] [--data ServiceWeb.json]
using System;
using System.IO;
using System.Threading;

namespace ServiceWeb
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 8080, logPort = 10001;
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServiceWeb.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--log-port") logPort = int.Parse(args[i + 1]);
                else if (args[i] == "--data") data = args[i + 1];
            }
            Service service = new Service(data);
            service.Start(port, logPort);
            Console.WriteLine("ServiceWeb: web " + service.BaseUrl + ", info log tcp 127.0.0.1:" + service.LogPort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
