// Stand-in for zless-client.exe, the maker's worker, which can't be had here. It lets fendebex be
// built, tested and tried: it answers each way fendebex starts it in the same one-line JSON.
// Keys are judged by the maker's server, a purchase and expiry check; this stand-in plays that
// server as one that refuses every key, and no argument, setting or file makes it accept one.
// The other desktop-support actions do their work for real from their input.
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

const string Refusal = """{"error":"subscription_invalid"}""";
string[] hosts = ["instagram.com", "youtube.com", "facebook.com", "telegram.org", "vk.ru"];
var web = new JsonSerializerOptions(JsonSerializerDefaults.Web);
// fendebex writes and reads UTF-8 whatever the console's code page is.
using var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };

switch (args)
{
    case ["-validate-key"]:
        input.ReadLine();
        output.WriteLine(Refusal);
        return 1;
    case ["-proxy=system" or "-proxy=http" or "-proxy=socks5" or "-proxy=both", "-obfs", "bebebe" or "arara", "-device-os", _]:
        // The key, then in the local modes the proxy settings, are read before the answer, so
        // that fendebex's writes never meet a closed pipe.
        input.ReadLine();
        if (args[0] != "-proxy=system")
            input.ReadLine();
        output.WriteLine(Refusal);
        return 1;
    case ["-desktop-support", var action]:
        try
        {
            return await SupportAsync(action, input.ReadToEnd());
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            return 1;
        }
    default:
        return 2;
}

async Task<int> SupportAsync(string action, string text)
{
    switch (action)
    {
        case "update":
            string offerPath = Path.Combine(AppContext.BaseDirectory, "update.json");
            Release installed = JsonSerializer.Deserialize<Release>(text, web)!;
            Release? offered = File.Exists(offerPath) ? JsonSerializer.Deserialize<Release>(File.ReadAllText(offerPath), web) : null;
            output.Write(offered is not null && Version.Parse(offered.Version) > Version.Parse(installed.Version)
                ? JsonSerializer.Serialize(new { offered.Version, offered.Url }, web)
                : "null");
            return 0;
        case "public-ip":
            output.Write(JsonSerializer.Serialize(new { ip = PublicIP() }, web));
            return 0;
        case "key-name":
            output.Write("""{"name":null}""");
            return 0;
        case "collect":
            JsonObject report = JsonNode.Parse(text)!.AsObject();
            report["public_ip"] = PublicIP();
            report["sites"] = JsonSerializer.SerializeToNode(await Task.WhenAll(hosts.Select(CheckAsync)), web);
            output.Write(report.ToJsonString());
            return 0;
        case "send":
            if (string.IsNullOrWhiteSpace(text))
                return 1;
            string id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..8];
            string reports = Path.Combine(AppContext.BaseDirectory, "reports");
            Directory.CreateDirectory(reports);
            File.WriteAllText(Path.Combine(reports, id + ".json"), text);
            output.Write(JsonSerializer.Serialize(new { id }, web));
            return 0;
        default:
            return 2;
    }
}

static string? PublicIP() => NetworkInterface.GetAllNetworkInterfaces()
    .Where(network => network.OperationalStatus == OperationalStatus.Up && network.NetworkInterfaceType != NetworkInterfaceType.Loopback)
    .SelectMany(network => network.GetIPProperties().UnicastAddresses)
    .Select(unicast => unicast.Address)
    .FirstOrDefault(address => address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
    ?.ToString();

// All hosts are tried at once, each with a five-second budget for a TCP connect to port 443.
static async Task<Site> CheckAsync(string host)
{
    var clock = Stopwatch.StartNew();
    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
    using var client = new TcpClient();
    string kind;
    try
    {
        await client.ConnectAsync(host, 443, timeout.Token);
        kind = "answered";
    }
    catch (OperationCanceledException)
    {
        kind = "timeout";
    }
    catch (SocketException)
    {
        kind = "error";
    }
    return new(host, kind, (int)clock.ElapsedMilliseconds);
}

record Release(string Version, string? Url);

record Site(string Host, string Kind, int Ms);
