using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using LordeLio;

namespace LordeLio;

/// <summary>
/// StartedUtc together with Id tells apart a reused process id from the process first seen under
/// that id.
/// </summary>
public sealed record GameProcessCandidate(int Id, int ParentId, DateTimeOffset StartedUtc, string Executable);
