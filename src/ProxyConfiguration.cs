using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices.Marshalling;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Microsoft.Win32;

namespace Fendebex;

/// <summary>
/// Matches and RestoreFrom act only on the low four Flags bits.
/// </summary>
internal sealed record ProxyConfiguration(uint Flags, string Url)
{
}
