// Stand-in for the registration server that RegistrationDataHandler posts to. It listens on
// http://127.0.0.1:PORT/ and takes the form field "message" of a post: a customer packet on
// /CustomerRegistration, a device packet on /DeviceRegistration. A packet that parses as XML and
// carries a serial number (prod_serial_id) is accepted and kept in FOLDER; the answer has the
// shape that RegistrationHelper.IsConfirmationOkay reads.
// Usage: RegistrationServer.exe PORT FOLDER  (runs until stopped)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace RegistrationServer
{
    class Program
    {
        const string DeviceNamespace = "http://registration.example/Schemas/ProductRegistraions/CDORS.xsd";

        static void Main(string[] args)
        {
            string folder = args[1];
            Directory.CreateDirectory(folder);
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + int.Parse(args[0]) + "/");
            listener.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}/", args[0]);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string path = context.Request.Url.AbsolutePath.Trim('/');
                bool device = path == "DeviceRegistration";
                if (context.Request.HttpMethod != "POST" || (!device && path != "CustomerRegistration"))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                string packet = ReadFormField(body, "message");
                string reason = Check(packet, device, out string serial);
                if (reason == null)
                {
                    File.WriteAllText(Path.Combine(folder, path + "-" + serial + "-" + DateTime.UtcNow.Ticks + ".xml"), packet);
                }
                Console.WriteLine("{0} {1}: {2}", path, serial, reason ?? "accepted");

                byte[] answer = Encoding.UTF8.GetBytes((device ? DeviceAnswer(reason) : CustomerAnswer(reason)).ToString());
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The decoded value of a field of an application/x-www-form-urlencoded body, null when absent.
        /// </summary>
        static string ReadFormField(string body, string name)
        {
            return body.Split('&')
                .Select(pair => pair.Split(new[] { '=' }, 2))
                .Where(pair => WebUtility.UrlDecode(pair[0]) == name)
                .Select(pair => WebUtility.UrlDecode(pair.Length > 1 ? pair[1] : string.Empty))
                .FirstOrDefault();
        }

        /// <summary>
        /// Null when the packet is accepted, otherwise why not.
        /// </summary>
        static string Check(string packet, bool device, out string serial)
        {
            serial = string.Empty;
            if (packet == null)
            {
                return "no message field";
            }
            XDocument document;
            try
            {
                document = XDocument.Parse(packet);
            }
            catch (Exception e)
            {
                return "not XML: " + e.Message;
            }
            serial = device
                ? document.Descendants().Where(e => e.Name.LocalName == "prod_serial_id").Select(e => e.Value).FirstOrDefault()
                : document.Descendants().Where(e => e.Name.LocalName == "FoundationBlock").Select(e => (string)e.Attribute("prod_serial_id")).FirstOrDefault();
            serial = serial?.Trim() ?? string.Empty;
            return serial.Length == 0 ? "no serial number" : null;
        }

        static XElement CustomerAnswer(string reason)
        {
            return new XElement("registration_response",
                new XAttribute("status_code", reason == null ? "ok" : "error"),
                new XElement("payload", reason == null ? null : new XElement("error", reason)));
        }

        static XElement DeviceAnswer(string reason)
        {
            XNamespace ns = DeviceNamespace;
            return new XElement(ns + "ProductRegistrationsResponse",
                new XElement(ns + "Response", new XElement(ns + "Message", reason ?? string.Empty)));
        }
    }
}
