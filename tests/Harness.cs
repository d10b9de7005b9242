using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using MiteRa.Desktop;

namespace MiteRa.Tests;

/// <summary>The server stand-in (stubs/Server), started once for all the tests on a free port of this machine.</summary>
public sealed class ServerFixture : IDisposable
{
    public const string Key = "test-key";
    private readonly Process _server;
    public string Url { get; }
    public string Mail { get; } = Path.Combine(Path.GetTempPath(), "desktop-mail-" + Guid.NewGuid().ToString("N"));

    public ServerFixture()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var dll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/Server/bin/Debug/net10.0/Server.dll"));
        _server = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls {Url} --key {Key} --mail \"{Mail}\"") { UseShellExecute = false })!;
        for (var i = 0; ; i++)
            try { Api().Status().GetAwaiter().GetResult(); break; }
            catch (Exception) when (i < 100) { Thread.Sleep(200); }
    }

    public ClientSettings Settings => new() { ServerUrl = Url, ApiKey = Key, Language = "en" };
    public Api Api() => new(Settings);

    public void Dispose() { _server.Kill(); _server.WaitForExit(); }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>Points the program's settings folder at a fresh temporary one for one test.</summary>
public sealed class TempConfig : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "desktop-config-" + Guid.NewGuid().ToString("N"));
    public TempConfig() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
}

/// <summary>Runs a piece of the program on its own UI thread with a message loop, as the program runs.</summary>
public static class Ui
{
    // One UI thread for the whole run: under Mono, once a second UI thread has ended no message loop runs again.
    private static readonly Lazy<SynchronizationContext> Loop = new(() =>
    {
        var ready = new TaskCompletionSource<SynchronizationContext>();
        var thread = new System.Threading.Thread(() =>
        {
            var context = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(context);
            ready.SetResult(context);
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return ready.Task.Result;
    });

    public static Task<T> Run<T>(Func<Task<T>> body)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Loop.Value.Post(async _ =>
        {
            try { done.SetResult(await body()); }
            catch (Exception e) { done.SetException(e); }
        }, null);
        return done.Task;
    }

    public static Task Run(Func<Task> body) => Run(async () => { await body(); return true; });

    /// <summary>A private member of the form, read or called as the form itself does.</summary>
    public static T Get<T>(object target, string name) =>
        (T)(target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)?.GetValue(target)
            ?? target.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(target)!);

    public static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    public static Task CallAsync(object target, string name, params object?[] args) => (Task)Call(target, name, args)!;
}
