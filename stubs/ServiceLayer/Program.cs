// Stands in for the SAP Business One Service Layer: starts the HTTPS server on 127.0.0.1 for the host name localhost.
// Usage: dotnet ServiceLayer.dll --port N --data FILE
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

int port = 50000;
string dataFile = null;
for (int i = 0; i + 1 < args.Length; i++)
{
    if (args[i] == "--port") port = int.Parse(args[i + 1]);
    if (args[i] == "--data") dataFile = args[i + 1];
}

var data = dataFile == null ? new JsonObject() : (JsonObject)JsonNode.Parse(File.ReadAllText(dataFile));
var sl = new ServiceLayer(data);

// The certificate that make-cert.sh writes beside the project; looked for from the binary's folder upwards.
string pfx = null;
for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null && pfx == null; dir = dir.Parent)
    if (File.Exists(Path.Combine(dir.FullName, "localhost.pfx"))) pfx = Path.Combine(dir.FullName, "localhost.pfx");
if (pfx == null) throw new FileNotFoundException("localhost.pfx not found: run stubs/ServiceLayer/make-cert.sh first");
var cert = X509CertificateLoader.LoadPkcs12FromFile(pfx, "");

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
var app = builder.Build();
app.Run(sl.Serve);
await app.StartAsync();
Console.WriteLine($"listening on https://localhost:{port}");
await app.WaitForShutdownAsync();
