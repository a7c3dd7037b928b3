using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace DesktopRain.Tests;

// The licence keeps its trial start, key and withdrawn ids in HKCU\Software\DesktopRain, which
// Mono keeps in files under the real HOME. Each test saves those values, changes them, and puts
// them back; they run one at a time, since Licence's state is one for the whole process.
[CollectionDefinition(nameof(LicenceTests), DisableParallelization = true)]
public class LicenceCollection;

[Collection(nameof(LicenceTests))]
public sealed class LicenceTests : IDisposable
{
    const string KeyPath = @"Software\DesktopRain";
    static readonly string[] Names = ["TrialStart", "Key", "Revoked"];
    const string NotAKey = "That isn't a Desktop Rain licence key. Paste all of it, from DR1. to the end.";

    readonly Dictionary<string, object?> _saved = Names.ToDictionary(n => n, Get);
    readonly string? _server = Environment.GetEnvironmentVariable("DESKTOP_RAIN_LICENCE_SERVER");
    readonly string? _data = Environment.GetEnvironmentVariable("DESKTOP_RAIN_DATA");

    public void Dispose()
    {
        foreach (var saved in _saved) Set(saved.Key, saved.Value);
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_LICENCE_SERVER", _server);
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_DATA", _data);
        // Init records a start where there was none; a HOME that had none is left without one.
        Licence.Init();
        if (_saved["TrialStart"] is null) Set("TrialStart", null);
    }

    static object? Get(string name)
    {
        using var reg = Registry.CurrentUser.CreateSubKey(KeyPath);
        return reg.GetValue(name);
    }

    static void Set(string name, object? value)
    {
        using var reg = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (value is null) reg.DeleteValue(name, throwOnMissingValue: false);
        else reg.SetValue(name, value);
    }

    static string Ago(double days) => DateTime.UtcNow.AddDays(-days).ToString("o", CultureInfo.InvariantCulture);

    [Fact]
    public async Task TrialCountsThreeDaysFromTheFirstStartThenLocks()
    {
        using var server = new LicenceServer();
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_LICENCE_SERVER", server.Address);
        Set("TrialStart", null);
        Set("Key", null);
        var menu = new TrayMenu(new Settings(), () => { }, () => { }, () => { }, () => { });
        string LicenceItem() { menu.Refresh(); return menu.Strip.Items[3].Text; }

        // The first start on this PC records the start; a second one keeps it.
        Licence.Init();
        var started = Assert.IsType<string>(Get("TrialStart"));
        Assert.InRange(DateTime.Parse(started, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
            DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow);
        Licence.Init();
        Assert.Equal(started, Get("TrialStart"));
        Assert.Equal(Licence.State.Trial, Licence.Current);
        Assert.Equal(3, Licence.DaysLeft);
        Assert.False(Licence.Locked);
        Assert.Equal("Buy Desktop Rain · 3 days left", LicenceItem());

        Set("TrialStart", Ago(2.5));
        Licence.Init();
        Assert.Equal(1, Licence.DaysLeft);
        Assert.Equal("Buy Desktop Rain · 1 day left", LicenceItem());

        // Past three days the trial is over, and a fresh data folder is no fresh trial.
        Set("TrialStart", Ago(3.001));
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_DATA", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
        Licence.Init();
        Assert.Equal(Licence.State.Expired, Licence.Current);
        Assert.True(Licence.Locked);
        Assert.Equal(0, Licence.DaysLeft);
        Assert.True(Licence.CurrentGuard()!.Until < DateTime.UtcNow);
        Assert.Equal("Bring the rain back…", LicenceItem());
        Assert.Equal("The free trial has ended", ((MenuHeader)menu.Strip.Items[0]).Status);

        // "Check now" finds nothing without a key, and doesn't even ask.
        Assert.Null(Licence.UpdateKey);
        Assert.Null(await Updater.CheckAsync());
        Assert.Empty(server.Asked);

        // A start that can't be read, or one still to come, ends the trial rather than stretching it.
        foreach (var start in new[] { "soon", DateTime.UtcNow.AddYears(1).ToString("o", CultureInfo.InvariantCulture) })
        {
            Set("TrialStart", start);
            Licence.Init();
            Assert.True(Licence.Locked, start);
        }
        menu.Strip.Dispose();
    }

    [Fact]
    public void ActivateRefusesWithTheReasonAndKeepsNothing()
    {
        Set("TrialStart", Ago(1));
        Set("Key", null);
        Licence.Init();

        Assert.Equal((null, "Paste the licence key first. It starts with DR1."), Licence.Activate(" \r\n "));
        // Made up, the wrong form, and bodies naming another PC or this one under a signature
        // nobody made: none passes Overlay's check, so none is a key.
        foreach (var key in new[] { "hello", "DR2.a.b", "DR1.only-two", Forged("0000-0000-0000-0000"), Forged(Licence.PcCode) })
            Assert.Equal((null, NotAKey), Licence.Activate(key));

        Assert.Null(Get("Key"));
        Licence.Init();
        Assert.Equal(Licence.State.Trial, Licence.Current);
        Assert.Equal("", Licence.LicensedTo);
        Assert.Null(Licence.UpdateKey);
    }

    static string Forged(string pc) => "DR1."
        + Convert.ToBase64String(Encoding.UTF8.GetBytes($$"""{"pc":"{{pc}}","id":"Someone"}""")).TrimEnd('=').Replace('+', '-').Replace('/', '_')
        + ".c2lnbmVk";

    [Fact]
    public async Task AWithdrawnIdLocksAndStaysLocked()
    {
        using var server = new LicenceServer();
        Environment.SetEnvironmentVariable("DESKTOP_RAIN_LICENCE_SERVER", server.Address);
        Set("TrialStart", Ago(5));
        Set("Revoked", null);
        Licence.Init();

        // Under Mono no signature can hold (no ECDsa) and no key is made here, so what Activate
        // keeps for an accepted key is put in place directly.
        static void Accepted(string field, string value) =>
            typeof(Licence).GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, value);
        Accepted("_key", "DR1.accepted.key");
        Accepted("_id", "order-42");
        Assert.Equal(Licence.State.Licensed, Licence.Current);
        Assert.Equal("DR1.accepted.key", Licence.UpdateKey);

        server.Answer = (200, """["order-7"]""");
        await Licence.RefreshRevocationsAsync();
        Assert.False(Licence.Locked);

        server.Answer = (200, """["order-7","order-42"]""");
        await Licence.RefreshRevocationsAsync();
        Assert.True(Licence.Revoked);
        Assert.Equal(Licence.State.Expired, Licence.Current);
        Assert.True(Licence.Locked);
        Assert.Null(Licence.UpdateKey);
        Assert.Equal(DateTime.MinValue, Licence.CurrentGuard()!.Until);

        // A refused, broken or empty answer leaves the list as it was, and one without the id
        // doesn't take it off.
        foreach (var answer in new[] { (403, "refused"), (500, ""), (200, "not a list"), (200, "null"), (200, "[]") })
        {
            server.Answer = answer;
            await Licence.RefreshRevocationsAsync();
            Assert.True(Licence.Revoked, answer.ToString());
        }
        Assert.All(server.Asked, path => Assert.Equal("/v1/desktop-rain/revoked", path));
        Assert.Equal(7, server.Asked.Count);

        // The next start reads the list back, so the overlay's guard still refuses the id.
        Assert.Equal(["order-7", "order-42"], Assert.IsType<string[]>(Get("Revoked")));
        Licence.Init();
        Assert.Contains("order-42", Licence.CurrentGuard()!.Revoked);
    }

    // A licence server of the test's own on a free port: the stand-in in stubs/ refuses
    // everything, and a list of withdrawn ids has to come from somewhere.
    sealed class LicenceServer : IDisposable
    {
        readonly HttpListener _listener = new();
        public readonly List<string> Asked = [];
        public (int Status, string Body) Answer = (403, "");
        public string Address { get; }

        public LicenceServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            _listener.Prefixes.Add(Address);
            _listener.Start();
            _ = Task.Run(Serve);
        }

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }   // closed
                lock (Asked) Asked.Add(context.Request.Url!.AbsolutePath);
                var (status, body) = Answer;
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose() => _listener.Close();
    }
}
