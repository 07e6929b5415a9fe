/*
 * Serves a temp folder over HTTP on a loopback port and points LornelorPublicFiles at it through
 * its base-URL environment variable until disposed, so update tests can fetch from a bucket on
 * this machine. Put writes files under Root. A background loop maps each request path to a file
 * there and answers with its bytes, or with 404 if the file is missing.
 */
using System.Net;
using System.Net.Sockets;
using Lornelor.Update.Core;

namespace Lornelor.Update.Tests;

/// <summary>
/// A public bucket on this machine: serves files from a folder over HTTP and points
/// <see cref="LornelorPublicFiles"/> at it for the lifetime of the object.
/// </summary>
internal sealed class PublicBucket : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Read at construction so that Dispose can put the variable back as it was.
    /// </summary>
    private readonly string? _previousUrl = Environment.GetEnvironmentVariable(LornelorPublicFiles.BaseUrlVariable);
    private readonly Task _serving;

    public TempFolder Root { get; } = new();

    public PublicBucket()
    {
        // Port 0 lets the system pick a free loopback port; the probe is stopped so the
        // HttpListener can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        var url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(url);
        _listener.Start();
        _serving = Task.Run(ServeAsync);
        Environment.SetEnvironmentVariable(LornelorPublicFiles.BaseUrlVariable, url);
    }

    public void Put(string key, byte[] bytes)
    {
        var path = Root.File(key);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, bytes);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once Dispose stops the listener, and returning here ends the
            // loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }

            // For example, /updates/windows-cloud/releases.json maps to
            // updates/windows-cloud/releases.json under Root.
            var path = Root.File(context.Request.Url!.AbsolutePath.TrimStart('/'));
            if (System.IO.File.Exists(path))
            {
                var bytes = await System.IO.File.ReadAllBytesAsync(path);
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            else
            {
                // A missing file answers 404, which the tests treat as an absent manifest or
                // package.
                context.Response.StatusCode = 404;
            }
            context.Response.Close();
        }
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(LornelorPublicFiles.BaseUrlVariable, _previousUrl);
        _listener.Stop();
        _listener.Close();
        Root.Dispose();
    }
}

/// <summary>Tests that set process-wide settings run one at a time.</summary>
[CollectionDefinition("settings", DisableParallelization = true)]
public sealed class SettingsCollection;
