// Stand-in for the SOAP update web service that WebUpdateLib's ws_update.Update calls
// (GetAllUpdateInfosCompressed, GetFileCompressed; SOAP 1.1, document/literal).
// Serves, for each application name, the files of the folder <root>/<name>: relative path with
// backslashes, last-write time and bytes. An unknown name gets a nil list.
// Start: dotnet UpdateServer.dll <root> [port]   (listens on 127.0.0.1, port 8731 by default)
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace UpdateServer
{
	public static class Program
	{
		static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
		static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

		public static void Main(string[] args)
		{
			string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
			int port = args.Length > 1 ? int.Parse(args[1]) : 8731;
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
			listener.Start();
			Console.WriteLine("update server on 127.0.0.1:" + port + ", folders in " + root);
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				try { Answer(ctx, root); }
				catch (Exception ex) { Console.WriteLine(ex.Message); }
				finally { ctx.Response.Close(); }
			}
		}

		static void Answer(HttpListenerContext ctx, string root)
		{
			XElement call;
			using (var reader = new StreamReader(ctx.Request.InputStream))
				call = XDocument.Load(reader).Root.Element(Soap + "Body").Elements().First();
			XNamespace ns = call.Name.Namespace;
			string app = (string)call.Element(ns + "softname") ?? "";
			string folder = Path.Combine(root, app);
			bool known = app.Length > 0 && Directory.Exists(folder);
			var result = new XElement(ns + (call.Name.LocalName + "Result"));
			Console.WriteLine(call.Name.LocalName + " " + app + " " + (string)call.Element(ns + "filepath"));

			if (call.Name.LocalName == "GetAllUpdateInfosCompressed")
			{
				if (!known)
					result.Add(new XAttribute(Xsi + "nil", true));
				else
					foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
						result.Add(new XElement(ns + "anyType", new XAttribute(Xsi + "type", "tns:UpdateInfos"),
							new XElement(ns + "filepath", "\\" + Path.GetRelativePath(folder, file).Replace('/', '\\')),
							new XElement(ns + "time", File.GetLastWriteTimeUtc(file))));
			}
			else if (call.Name.LocalName == "GetFileCompressed")
			{
				string path = Path.GetFullPath(Path.Combine(folder, ((string)call.Element(ns + "filepath") ?? "").TrimStart('/')));
				if (!known || !File.Exists(path))
				{
					Fault(ctx, "no such file");
					return;
				}
				result.Add(new XElement(ns + "filepath", "\\" + Path.GetRelativePath(folder, path).Replace('/', '\\')),
					new XElement(ns + "bin", Convert.ToBase64String(File.ReadAllBytes(path))),
					new XElement(ns + "time", File.GetLastWriteTimeUtc(path)));
			}
			else
			{
				Fault(ctx, "unknown operation " + call.Name.LocalName);
				return;
			}
			Send(ctx, 200, new XElement(ns + (call.Name.LocalName + "Response"), result));
		}

		static void Fault(HttpListenerContext ctx, string message)
		{
			Send(ctx, 500, new XElement(Soap + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", message)));
		}

		static void Send(HttpListenerContext ctx, int status, XElement body)
		{
			var envelope = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "xsi", Xsi),
				new XAttribute(XNamespace.Xmlns + "tns", body.Name.Namespace), new XElement(Soap + "Body", body));
			byte[] bytes = Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
			ctx.Response.StatusCode = status;
			ctx.Response.ContentType = "text/xml; charset=utf-8";
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
		}
	}
}
