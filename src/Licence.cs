using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace DesktopRain;

/// <summary>
/// The paid edition's 3-day trial, the licence key that ends it for good, and the list of keys
/// the licence server has withdrawn. The signature itself is checked by Overlay.LicenceId.
/// </summary>
internal static class Licence
{
    public enum State { Trial, Expired, Licensed }

    /// <summary>What the overlay checks: the kept key, when the trial stops covering for it, and the withdrawn ids.</summary>
    public sealed record Guard(string Key, DateTime Until, HashSet<string> Revoked);

    /// <summary>This build is the paid edition, so the trial and the lock after it always apply.</summary>
    public static bool Paid => true;

    /// <summary>
    /// The licence server. DESKTOP_RAIN_LICENCE_SERVER points this and Updater at another one,
    /// such as a local stand-in; without it the real address stays. Read at each request, as
    /// WeatherSync reads its own.
    /// </summary>
    public static string Server =>
        Environment.GetEnvironmentVariable("DESKTOP_RAIN_LICENCE_SERVER") is { Length: > 0 } server
            ? server.TrimEnd('/') + "/"
            : "https://licence-server.example/";

    // The trial's start, the key and the withdrawn ids live in the user's registry, not in
    // Settings.Folder: DESKTOP_RAIN_DATA splits settings off, and a fresh data folder must not
    // be a fresh trial or forget a withdrawn key.
    const string KeyPath = @"Software\DesktopRain";
    const int TrialDays = 3;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    // Until Init has read the registry, the trial counts as over, so nothing runs unchecked.
    static DateTime _trialEnd = DateTime.MinValue;
    static string? _key;
    static string? _id;
    static HashSet<string> _revoked = [];

    /// <summary>This PC's code, in the grouped hex form a person can read out and type back.</summary>
    public static string PcCode { get; } = MachineCode(ReadMachineId());

    /// <summary>
    /// Reads the trial's start (recording it on the first start on this PC), the kept key and
    /// the withdrawn ids the last fetch saw.
    /// </summary>
    public static void Init()
    {
        using var reg = Registry.CurrentUser.CreateSubKey(KeyPath);
        if (reg.GetValue("TrialStart") is not string started)
            reg.SetValue("TrialStart", started = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
        // A start that can't be read, or one still to come (an edit, or a clock wound back),
        // counts as long ago, so changing it can only end the trial.
        _trialEnd = (DateTime.TryParse(started, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var start)
            && start.ToUniversalTime() <= DateTime.UtcNow ? start.ToUniversalTime() : DateTime.MinValue).AddDays(TrialDays);
        _revoked = new HashSet<string>(reg.GetValue("Revoked") as string[] ?? []);
        _key = reg.GetValue("Key") as string;
        _id = _key is null ? null : Overlay.LicenceId(_key, PcCode);
    }

    /// <summary>A withdrawn key ends the licence and the trial alike.</summary>
    public static State Current =>
        _id is not null ? (Revoked ? State.Expired : State.Licensed)
        : DateTime.UtcNow < _trialEnd ? State.Trial : State.Expired;

    /// <summary>Whole days of trial left, counting a part day as one: 3 on the first day.</summary>
    public static int DaysLeft => Math.Clamp((int)Math.Ceiling((_trialEnd - DateTime.UtcNow).TotalDays), 0, TrialDays);

    public static bool Locked => Paid && Current == State.Expired;

    public static bool Revoked => _id is not null && _revoked.Contains(_id);

    /// <summary>Who the accepted key was signed for.</summary>
    public static string LicensedTo => _id ?? "";

    /// <summary>The key Updater sends to the licence server: only a licensed copy has one.</summary>
    public static string? UpdateKey => Current == State.Licensed ? _key : null;

    public static Guard? CurrentGuard() =>
        Paid ? new Guard(_key ?? "", Revoked ? DateTime.MinValue : _trialEnd, _revoked) : null;

    /// <summary>
    /// Hashes the machine id, so the code says nothing about the machine, into four groups of
    /// four hex digits. Hex has no O, I or L, which Overlay's comparison reads as 0, 1 and 1.
    /// </summary>
    public static string MachineCode(string machineId)
    {
        var hex = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DesktopRain:" + machineId.Trim().ToLowerInvariant())));
        return string.Join("-", Enumerable.Range(0, 4).Select(i => hex.Substring(i * 4, 4)));
    }

    /// <summary>
    /// Windows' own id for this installation. Where there is none (not Windows), the machine id
    /// the system keeps, and failing that the machine's name.
    /// </summary>
    public static string ReadMachineId()
    {
        try
        {
            // The 64-bit view, because a 32-bit process is otherwise sent to WOW6432Node, which
            // has no MachineGuid.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            if (crypto?.GetValue("MachineGuid") is string { Length: > 0 } guid) return guid;
        }
        catch (Exception) { /* no registry to ask: fall through to the system's own id */ }

        foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(path) && File.ReadAllText(path).Trim() is { Length: > 0 } id) return id;
            }
            catch (Exception) { /* unreadable: try the next */ }
        }
        return Environment.MachineName;
    }

    /// <summary>
    /// Keeps a key made for this PC and returns who it was signed for; otherwise no name and the
    /// reason the licence page shows under the key field.
    /// </summary>
    public static (string? Name, string Error) Activate(string key)
    {
        key = key.Trim();
        if (key.Length == 0)
            return (null, "Paste the licence key first. It starts with DR1.");

        string? id = Overlay.LicenceId(key, PcCode);
        if (id is null)
            return (null, "That isn't a Desktop Rain licence key. Paste all of it, from DR1. to the end.");
        if (_revoked.Contains(id))
            return (null, "This key was withdrawn. Message us to sort it out.");

        using (var reg = Registry.CurrentUser.CreateSubKey(KeyPath))
            reg.SetValue("Key", key);
        (_key, _id) = (key, id);
        return (id, "");
    }

    /// <summary>
    /// Fetches the withdrawn key ids and keeps them, so a withdrawn key stays withdrawn offline and
    /// after a restart. A refused or failed fetch leaves the list as it was.
    /// </summary>
    public static async Task RefreshRevocationsAsync()
    {
        try
        {
            using var response = await Http.GetAsync(Server + "v1/desktop-rain/revoked");
            if (!response.IsSuccessStatusCode) return;
            var ids = JsonSerializer.Deserialize<string[]>(await response.Content.ReadAsStringAsync());
            if (ids is null) return;
            // Ids are only ever added, so no answer can bring a withdrawn key back.
            HashSet<string> revoked = [.. _revoked, .. ids];
            using (var reg = Registry.CurrentUser.CreateSubKey(KeyPath))
                reg.SetValue("Revoked", revoked.ToArray(), RegistryValueKind.MultiString);
            _revoked = revoked;
        }
        catch (Exception) { /* offline, or not a list: keep the one we have */ }
    }

    /// <summary>A WhatsApp or email message to sales, with this PC's code already written in.</summary>
    public static string ContactLink(bool whatsApp)
    {
        var text = $"Hello! This is about Desktop Rain for my PC. This PC's code is {PcCode}.";
        return whatsApp
            ? "https://wa.me/910000000000?text=" + Uri.EscapeDataString(text)
            : "mailto:sales@desktoprain.example?subject=" + Uri.EscapeDataString("Desktop Rain licence")
                + "&body=" + Uri.EscapeDataString(text);
    }

    /// <summary>The payment page, with this PC's code filled in.</summary>
    public static string BuyLink() => "https://pay.desktoprain.example/desktop-rain?pc=" + Uri.EscapeDataString(PcCode);
}
