using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriroLix.Core;

/// <summary>The user's choices, saved between runs: where the window sits and whether it is hidden,
/// plus the preferences made in Settings. Values are nullable or read leniently so a settings file written
/// by an older build — which had fewer fields — still reads cleanly, with the new ones simply unset and the
/// defaults applied.</summary>
/// <remarks>The stored value is the user's choice: <see cref="OpacityPercent"/> is the slider value, so it
/// can be null ("never set — use the default"); <see cref="Thresholds"/> maps the two percentages onto the
/// shared limit bars.</remarks>
public sealed class AppSettings {
    // The remembered window position.
    [JsonConverter(typeof(LenientInt32Converter))] public int? X { get; set; }
    /// <summary>
    /// Null means no position has been saved; a wrong-typed value reads as null too, never as a
    /// failed load.
    /// </summary>
    [JsonConverter(typeof(LenientInt32Converter))] public int? Y { get; set; }

    /// <summary>
    /// All three percentages stay raw here; range checks and defaults happen in the Effective and
    /// Thresholds getters, so an out-of-range value survives a save untouched.
    /// </summary>
    [JsonConverter(typeof(LenientInt32Converter))] public int? OpacityPercent { get; set; }
    [JsonConverter(typeof(LenientInt32Converter))] public int? WarningPercent { get; set; }
    [JsonConverter(typeof(LenientInt32Converter))] public int? CriticalPercent { get; set; }

    /// <summary>On by default.</summary>
    public bool AlwaysOnTop { get; set; } = true;

    /// <summary>Durable across runs — persisted by design.</summary>
    public bool WindowHidden { get; set; }

    /// <summary>The chosen bar colour, by its <see cref="BarPalette"/> name — blank/null is the default.</summary>
    [JsonConverter(typeof(LenientStringConverter))] public string BarColour { get; set; }

    /// <summary>Devices the user has removed from this window's stack, by stable device id.</summary>
    [JsonConverter(typeof(LenientHiddenListConverter))] public List<HiddenDevice> HiddenDevices { get; set; }

    /// <summary>What the tray icon shows — "percent", "device", or anything else for the default — so the
    /// value is easy to read in the file.</summary>
    [JsonConverter(typeof(LenientStringConverter))] public string TrayStyle { get; set; }

    /// <summary>Whether the tray icon shows the charge as a number.</summary>
    [JsonIgnore] public bool TrayShowsPercent => string.Equals(TrayStyle, "percent", StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the tray icon shows the chosen device.</summary>
    [JsonIgnore] public bool TrayShowsDevice => string.Equals(TrayStyle, "device", StringComparison.OrdinalIgnoreCase);

    /// <summary>Which colour set the app paints with — "system" (default), "light" or "dark"; an
    /// unrecognised value reads as system, so a bad or missing line still yields the default set.</summary>
    [JsonConverter(typeof(LenientStringConverter))] public string Theme { get; set; }

    /// <summary>The theme to paint with, lower-cased; anything other than "light" or "dark" reads as "system".</summary>
    [JsonIgnore] public string EffectiveTheme =>
        Theme?.ToLowerInvariant() is "light" or "dark" ? Theme.ToLowerInvariant() : "system";

    /// <summary>Whether each device gets its own tray icon, or the one shared battery icon shows the chosen
    /// device ("Device" mode). Off by default.</summary>
    public bool TrayPerDevice { get; set; }

    /// <summary>Which device the single shared battery icon tracks when <see cref="TrayPerDevice"/> is off.</summary>
    [JsonConverter(typeof(LenientStringConverter))] public string TrayDevice { get; set; }

    /// <summary>The limit bars the user has set, at most one per device (<see cref="DeviceUnit"/>). A device
    /// without its own follows <see cref="Thresholds"/>.</summary>
    [JsonConverter(typeof(LenientDeviceLimitsConverter))] public List<DeviceLimit> DeviceLimits { get; set; }

    /// <summary>What applies to this device — its limit bars if it has some, the defaults otherwise.</summary>
    public Thresholds LimitsFor(DeviceState d) {
        // Device lookups all key on DeviceUnit.Of, so an entry matches the device only while that
        // unit string stays the same.
        string unit = DeviceUnit.Of(d);
        // FirstOrDefault means that if a hand-edited file holds two entries for one unit, the
        // earlier one wins.
        DeviceLimit own = DeviceLimits?.FirstOrDefault(x => x.Unit == unit);
        // A device with its own entry ignores the shared percentages entirely, even when those
        // change later.
        return own == null ? Thresholds : Thresholds.From(own.Warning, own.Critical);
    }

    /// <summary>Whether this device keeps its own limit bars, rather than the defaults.</summary>
    public bool HasOwnLimits(string unit) => DeviceLimits?.Any(x => x.Unit == unit) == true;

    /// <summary>Sets (or, when <paramref name="limits"/> is null, drops) this device's bars, keeping at most
    /// one entry per device.</summary>
    public void SetLimits(string unit, string name, Thresholds? limits) {
        // Removing first keeps at most one entry per unit, and passing null limits leaves the
        // device with none, so it falls back to the defaults.
        DeviceLimits?.RemoveAll(x => x.Unit == unit);
        if (limits == null) return;
        // The list is created only when something is added, so clearing the last device's limits
        // leaves an empty list rather than null.
        DeviceLimits ??= new List<DeviceLimit>();
        DeviceLimits.Add(new DeviceLimit(unit, name, limits.Value.Warning, limits.Value.Critical));
    }

    /// <summary>Plays a sound alongside the low-battery notification.</summary>
    public bool LowBatterySound { get; set; }

    /// <summary>How often a still-low battery is mentioned again — unset (off, the default), 1, 2, 4 or
    /// 8 hours.</summary>
    [JsonConverter(typeof(LenientInt32Converter))] public int? ReminderHours { get; set; }

    /// <summary>The actual cadence the engine fires at, or null when none is wanted — a value a
    /// hand-edited settings file smuggled in is dropped rather than timed oddly.</summary>
    [JsonIgnore] public TimeSpan? ReminderInterval =>
        ReminderHours is 1 or 2 or 4 or 8 ? TimeSpan.FromHours(ReminderHours.Value) : null;

    /// <summary>Announce a device the moment it connects and the moment it drops off. Off by default.</summary>
    public bool ConnectionNotification { get; set; }

    /// <summary>Alert once the plugged-in device's charge climbs back above the threshold. On by default.</summary>
    public bool FullChargeNotification { get; set; } = true;

    /// <summary>The charge, in percent, at which to unplug.</summary>
    [JsonConverter(typeof(LenientInt32Converter))] public int? UnplugAtPercent { get; set; }

    /// <summary>The unplug level when it lies between 50 and 95 percent, otherwise null.</summary>
    [JsonIgnore] public int? EffectiveUnplugAt =>
        UnplugAtPercent is int v && v >= 50 && v <= 95 ? v : null;

    /// <summary>The low-battery alert switch — on by default.</summary>
    public bool LowBatteryNotification { get; set; } = true;

    /// <summary>What a click on the tray icon does — "list" pops the small device window — so it's easy to
    /// read in the file, like <see cref="TrayStyle"/>.</summary>
    [JsonConverter(typeof(LenientStringConverter))] public string TrayClick { get; set; }

    /// <summary>Whether a click on the tray icon pops the small device window.</summary>
    [JsonIgnore] public bool TrayClickShowsList => string.Equals(TrayClick, "list", StringComparison.OrdinalIgnoreCase);

    /// <summary>The names the user has given devices.</summary>
    [JsonConverter(typeof(LenientDeviceNamesConverter))] public List<DeviceName> DeviceNames { get; set; }

    /// <summary>The name a device goes by in this app — its own name unless the user has given it one.</summary>
    public string NameFor(DeviceState d) {
        // Names are looked up by unit as well, so a renamed device keeps its name however the
        // hardware reports it.
        string unit = DeviceUnit.Of(d);
        DeviceName own = DeviceNames?.FirstOrDefault(x => x.Unit == unit);
        // A stored name is never blank, because both SetName and the converter drop
        // whitespace-only names.
        return own == null ? d.Name : own.Name;
    }

    /// <summary>A copy of <paramref name="d"/> reporting its settings name instead — so every reading of
    /// the device in this app leads with what the user called it.</summary>
    public DeviceState Named(DeviceState d) {
        // Named is built on NameFor, so an unnamed device returns its hardware name.
        string name = NameFor(d);
        // The same instance comes back when nothing changes, so reference comparisons of unnamed
        // devices still hold.
        return name == d.Name ? d : d with { Name = name };
    }

    /// <summary>Sets (or, when the name is blank, removes) the name a device goes by. At most one entry per
    /// device, and the name is trimmed on the way in.</summary>
    public void SetName(string unit, string name) {
        // This mirrors SetLimits: remove any old entry, then add only a non-blank name.
        DeviceNames?.RemoveAll(x => x.Unit == unit);
        if (string.IsNullOrWhiteSpace(name)) return;
        DeviceNames ??= new List<DeviceName>();
        DeviceNames.Add(new DeviceName(unit, name.Trim()));
    }

    /// <summary>The devices hidden in this menu — empty, never null, when there are none.</summary>
    [JsonIgnore] public IReadOnlyList<HiddenDevice> Hidden => HiddenDevices ?? (IReadOnlyList<HiddenDevice>)Array.Empty<HiddenDevice>();

    /// <summary>Whether this device is listed under <see cref="Hidden"/>.</summary>
    public bool IsHidden(DeviceState d)
        => HiddenDevices?.Count > 0 && HiddenDevices.Any(x => x.Unit == DeviceUnit.Of(d));

    /// <summary>Remembers a device as removed from this menu, by its unit. Asking twice keeps one entry.</summary>
    public void Hide(DeviceState d) {
        // The unit is read once so the duplicate check and the stored entry use the same key.
        string unit = DeviceUnit.Of(d);
        HiddenDevices ??= new List<HiddenDevice>();
        // The hardware name is stored next to the unit so the entry can still be labelled after
        // the device has gone.
        if (!HiddenDevices.Any(x => x.Unit == unit)) HiddenDevices.Add(new HiddenDevice(unit, d.Name));
    }

    /// <summary>
    /// Unhiding an unknown unit, or unhiding when nothing is hidden, does nothing.
    /// </summary>
    public void Unhide(string unit) => HiddenDevices?.RemoveAll(x => x.Unit == unit);

    /// <summary>The saved opacity when it lies between 60 and 100 percent, otherwise 100.</summary>
    [JsonIgnore] public int EffectiveOpacityPercent {
        // Out-of-range values fall back to fully opaque rather than being clamped, so 30 gives
        // 100, not 60.
        get {
            int? v = OpacityPercent;
            // For example, 75 stays 75, while 59, 101 and null all give 100.
            return v != null && v.Value >= 60 && v.Value <= 100 ? v.Value : 100;
        }
    }

    /// <summary>The chosen bar colour, resolved through <see cref="BarPalette"/>.</summary>
    [JsonIgnore] public BarPalette.Entry EffectiveBarColour => BarPalette.Resolve(BarColour);

    /// <summary>The default limit bars, from the two saved percentages.</summary>
    [JsonIgnore] public Thresholds Thresholds => Thresholds.From(WarningPercent, CriticalPercent);

    /// <summary>The Reset button: clear every saved choice back to what a fresh install shows.</summary>
    public void ResetChoices() {
        // Copying from a fresh instance keeps Reset in step with the initializers, so
        // True-by-default switches return to true, not false.
        AppSettings fresh = new();  // a fresh instance carries every default
        AlwaysOnTop          = fresh.AlwaysOnTop;
        OpacityPercent       = fresh.OpacityPercent;
        WarningPercent       = fresh.WarningPercent;
        CriticalPercent      = fresh.CriticalPercent;
        // Window position, WindowHidden, HiddenDevices and DeviceNames are left out of this list,
        // so Reset keeps them.
        LowBatteryNotification = fresh.LowBatteryNotification;
        BarColour            = fresh.BarColour;
        FullChargeNotification = fresh.FullChargeNotification;
        TrayStyle            = fresh.TrayStyle;
        Theme                = fresh.Theme;
        TrayPerDevice        = fresh.TrayPerDevice;
        TrayDevice           = fresh.TrayDevice;
        // The fresh list is null, so after Reset every device follows the shared Thresholds.
        DeviceLimits         = fresh.DeviceLimits;
        LowBatterySound      = fresh.LowBatterySound;
        ReminderHours        = fresh.ReminderHours;
        ConnectionNotification = fresh.ConnectionNotification;
        UnplugAtPercent      = fresh.UnplugAtPercent;
        HideInFullScreen     = fresh.HideInFullScreen;
        TrayClick            = fresh.TrayClick;
        OtherBluetoothDevices = fresh.OtherBluetoothDevices;
    }

    /// <summary>Whether the window hides while another app is full screen. On by default.</summary>
    public bool HideInFullScreen { get; set; } = true;

    /// <summary>Whether other Bluetooth devices are included too. On by default.</summary>
    public bool OtherBluetoothDevices { get; set; } = true;
}

// A wrong-typed hidden list reads as none ever recorded, rather than failing the whole settings file.
internal sealed class LenientHiddenListConverter : JsonConverter<List<HiddenDevice>> {
    /// <summary>
    /// HandleNull lets a JSON null reach Read, which returns null for it, so null is handled the
    /// same as any other non-array token.
    /// </summary>
    public override bool HandleNull => true;

    public override List<HiddenDevice> Read(ref Utf8JsonReader reader, Type typeToConvert,
                                            JsonSerializerOptions options) {
        // Only an object is skipped; other scalar tokens are single tokens, so the reader already
        // rests on the value's last token.
        if (reader.TokenType != JsonTokenType.StartArray) {
            if (reader.TokenType == JsonTokenType.StartObject) reader.Skip();
            return null;
        }
        List<HiddenDevice> list = new();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) {
            // Non-object elements are skipped one by one, so the rest of the array still loads.
            if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); continue; }
            string unit = null, name = null;
            while (reader.Read() && reader.TokenType != JsonTokenType.EndObject) {
                // A non-name token here leaves p null, so whatever value follows it is read and
                // then discarded.
                string p = reader.TokenType == JsonTokenType.PropertyName ? reader.GetString() : null;
                reader.Read();
                // Only string values count; a number in Unit or Name reads as missing.
                string v = reader.TokenType == JsonTokenType.String ? TryString(ref reader) : null;
                // Nested containers are skipped so the inner loop's next Read lands on the
                // following property and not inside the container.
                if (reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray)
                    reader.Skip();
                if (p == "Unit") unit = v; else if (p == "Name") name = v;
            }
            // An entry with no unit has nothing to match a device on, so it is dropped; a missing
            // name falls back to the unit.
            if (!string.IsNullOrEmpty(unit)) list.Add(new HiddenDevice(unit, name ?? unit));
        }
        return list;
    }

    /// <summary>
    /// This mirrors the string converter's guard, so a bad string value drops one field instead of
    /// failing the load.
    /// </summary>
    private static string TryString(ref Utf8JsonReader reader) {
        try { return reader.GetString(); }
        catch (InvalidOperationException) { return null; }
    }

    public override void Write(Utf8JsonWriter writer, List<HiddenDevice> value,
                               JsonSerializerOptions options) {
        // A null list is written as null, which reads back as null rather than an empty list.
        if (value == null) { writer.WriteNullValue(); return; }
        writer.WriteStartArray();
        foreach (HiddenDevice x in value) {
            writer.WriteStartObject();
            writer.WriteString("Unit", x.Unit);
            writer.WriteString("Name", x.Name);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }
}
