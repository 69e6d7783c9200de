// Stand-in for the vendor's version-management and logging web services: a small SOAP 1.1
// (document/literal) server on 127.0.0.1 that answers the program's SOAP clients from a data folder:
//   client.txt    "newest VERSION" and "oldest VERSION" of the client application
//   client.bin    the newest client file
//   firmware.txt  "PRODUCTID VERSION FILE" a line ("-" for a product with no version file)
//   log.txt       where SendLogMessage appends "type, product, serial, message" lines
// Usage: mono VendorServer.exe PORT [DATA-FOLDER]
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace VendorServer
{
    public class Server
    {
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace Versions = "http://ws.vendor.example/VersionManagement/v1";
        static readonly XNamespace Logging = "http://ws.vendor.example/Logging/v1";

        readonly string _data;
        readonly HttpListener _listener = new HttpListener();

        public Server(int port, string data)
        {
            _data = data;
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            var data = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            var server = new Server(int.Parse(args[0]), data);
            server.Start();
            Console.WriteLine("Serving " + data + " on http://127.0.0.1:" + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        void Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            try
            {
                var request = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();
                var result = Handle(request.Name.LocalName, request.Elements().FirstOrDefault());
                var body = new XElement(request.Name.Namespace + (request.Name.LocalName + "Response"), result);
                Send(context, 200, new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", body))));
            }
            catch (Exception e)
            {
                var fault = new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", e.Message));
                Send(context, 500, new XDocument(new XElement(Soap + "Envelope", new XElement(Soap + "Body", fault))));
            }
        }

        static void Send(HttpListenerContext context, int status, XDocument document)
        {
            var bytes = Encoding.UTF8.GetBytes(document.ToString(SaveOptions.DisableFormatting));
            context.Response.StatusCode = status;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        static string Value(XElement element, params string[] path)
        {
            foreach (var name in path)
                element = element?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
            return element?.Value ?? string.Empty;
        }

        static Version ParseVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : new Version(0, 0);
        }

        XElement Handle(string operation, XElement request)
        {
            switch (operation)
            {
                case "CheckClientVersion":
                    return Result(operation, new XElement(Versions + "VersionStatus", ClientStatus(Value(request, "Client", "CurrentClientVersion"))));
                case "GetNewClientVersion":
                    return Result(operation, new XElement(Versions + "NewVersionFileBytes", Convert.ToBase64String(File.ReadAllBytes(Path.Combine(_data, "client.bin")))));
                case "CheckForNewVersion":
                    return CheckForNewVersion(Value(request, "Product", "ProductId"), Value(request, "Card", "CardFWVersion"));
                case "GetNewVersion":
                    var file = Firmware(Value(request, "Product", "ProductId"));
                    var bytes = file == null || file[2] == "-" ? null : File.ReadAllBytes(Path.Combine(_data, file[2]));
                    return Result(operation, bytes == null ? null : new XElement(Versions + "NewVersionFileBytes", Convert.ToBase64String(bytes)));
                case "SendLogMessage":
                    lock (_listener)
                    {
                        File.AppendAllText(Path.Combine(_data, "log.txt"), string.Join(", ", Value(request, "LogData", "Type"),
                            Value(request, "LogData", "ProductData", "ProductId"), Value(request, "LogData", "CardData", "CardSerialNumber"),
                            Value(request, "Message")) + Environment.NewLine);
                    }
                    return null;
            }
            throw new InvalidOperationException("Unknown operation " + operation);
        }

        static XElement Result(string operation, params object[] content)
        {
            return new XElement(Versions + (operation + "Result"), content);
        }

        string ClientStatus(string clientVersion)
        {
            var lines = File.ReadAllLines(Path.Combine(_data, "client.txt")).Select(l => l.Split(' ')).ToArray();
            var newest = ParseVersion(lines.First(l => l[0] == "newest")[1]);
            var oldest = ParseVersion(lines.First(l => l[0] == "oldest")[1]);
            var client = ParseVersion(clientVersion);
            if (client < oldest)
                return "Obsolete";
            return client < newest ? "NewerAvailable" : "Current";
        }

        string[] Firmware(string product)
        {
            return File.ReadAllLines(Path.Combine(_data, "firmware.txt")).Select(l => l.Split(' ')).FirstOrDefault(l => l[0] == product);
        }

        XElement CheckForNewVersion(string product, string cardVersion)
        {
            var firmware = Firmware(product);
            var message = firmware == null ? "Product not found"
                : firmware[2] == "-" ? "No version file set to specified product" : string.Empty;
            var newer = message.Length == 0 && ParseVersion(firmware[1]) > ParseVersion(cardVersion);
            return Result("CheckForNewVersion",
                new XElement(Versions + "GeneralData", new XElement(Versions + "Message", message)),
                new XElement(Versions + "NewVersionExists", newer ? "true" : "false"),
                newer ? new XElement(Versions + "ActiveVersion", firmware[1]) : null);
        }
    }
}
