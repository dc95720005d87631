/*
 * Keeps the application's colour theme as fifteen hex colour strings and puts them into the WPF
 * application resources as solid brushes, under keys made of "Theme" plus the property name. A
 * single instance holds the current colours and preset name. Load reads them from theme.json in
 * the user's roaming app-data folder, ApplyPreset and ApplyColors replace them, and Save writes
 * them back. Load, ApplyPreset and ApplyColors each end in Apply, which sets all fifteen brushes,
 * so anything that looks up those keys dynamically shows the new colours. Presets are stored once
 * and handed out as clones, so editing a returned palette never changes the table.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;

namespace PSMan.UI.Services
{
    /// <summary>
    /// Plain settable strings, so the class round-trips through System.Text.Json inside SavedTheme.
    /// The strings are parsed only when Apply turns them into brushes.
    /// </summary>
    public class ThemeColors
    {
        public string BgBase        { get; set; } = "#1e1e2e";
        public string BgSurface     { get; set; } = "#181825";
        public string BgOverlay     { get; set; } = "#313244";
        public string BgHighlight   { get; set; } = "#45475a";
        public string BgSubtle      { get; set; } = "#585b70";
        public string BgLogPanel    { get; set; } = "#11111b";
        public string TextPrimary   { get; set; } = "#cdd6f4";
        public string TextSecondary { get; set; } = "#a6adc8";
        public string Accent        { get; set; } = "#89b4fa";
        public string AccentHover   { get; set; } = "#b4d0ff";
        public string AccentFg      { get; set; } = "#1e1e2e";
        public string Danger        { get; set; } = "#f38ba8";
        public string DangerHover   { get; set; } = "#5c3040";
        public string Success       { get; set; } = "#a6e3a1";
        public string Info          { get; set; } = "#89dceb";

        /// <summary>
        /// MemberwiseClone gives a fully independent copy because every member is an immutable
        /// string.
        /// </summary>
        public ThemeColors Clone() => (ThemeColors)MemberwiseClone();
    }

    public class ThemeService
    {
        // ── Singleton ─────────────────────────────────────────────────────────
        public static ThemeService Instance { get; } = new();

        // ── Presets ───────────────────────────────────────────────────────────
        public static readonly string[] PresetNames =
            new[] { "Catppuccin Mocha", "Dark Grey", "One Dark", "Slate", "Custom" };

        /// <summary>
        /// Keys match PresetNames except "Custom", which has no entry. ApplyPreset("Custom")
        /// therefore does nothing, and GetPreset("Custom") returns the default palette.
        /// </summary>
        private static readonly Dictionary<string, ThemeColors> _presets = new()
        {
            ["Catppuccin Mocha"] = new ThemeColors(), // defaults already are Catppuccin Mocha

            ["Dark Grey"] = new ThemeColors
            {
                BgBase        = "#1a1a1a",
                BgSurface     = "#242424",
                BgOverlay     = "#2e2e2e",
                BgHighlight   = "#3a3a3a",
                BgSubtle      = "#555555",
                BgLogPanel    = "#111111",
                TextPrimary   = "#e0e0e0",
                TextSecondary = "#a0a0a0",
                Accent        = "#5b9bd5",
                AccentHover   = "#7ab3e8",
                AccentFg      = "#ffffff",
                Danger        = "#e06c75",
                DangerHover   = "#4a2028",
                Success       = "#98c379",
                Info          = "#56b6c2",
            },

            ["One Dark"] = new ThemeColors
            {
                BgBase        = "#282c34",
                BgSurface     = "#21252b",
                BgOverlay     = "#2c313c",
                BgHighlight   = "#3e4451",
                BgSubtle      = "#4b5263",
                BgLogPanel    = "#1a1d23",
                TextPrimary   = "#abb2bf",
                TextSecondary = "#7f848e",
                Accent        = "#61afef",
                AccentHover   = "#88c3f5",
                AccentFg      = "#282c34",
                Danger        = "#e06c75",
                DangerHover   = "#4a2028",
                Success       = "#98c379",
                Info          = "#56b6c2",
            },

            ["Slate"] = new ThemeColors
            {
                BgBase        = "#0f172a",
                BgSurface     = "#1e293b",
                BgOverlay     = "#334155",
                BgHighlight   = "#475569",
                BgSubtle      = "#64748b",
                BgLogPanel    = "#0a1120",
                TextPrimary   = "#e2e8f0",
                TextSecondary = "#94a3b8",
                Accent        = "#38bdf8",
                AccentHover   = "#7dd3fc",
                AccentFg      = "#0f172a",
                Danger        = "#f87171",
                DangerHover   = "#4c1d1d",
                Success       = "#4ade80",
                Info          = "#22d3ee",
            },
        };

        // ── State ─────────────────────────────────────────────────────────────
        public ThemeColors Current { get; private set; } = new();
        /// <summary>
        /// A label only: Apply works from Current, never from this name.
        /// </summary>
        public string CurrentPresetName { get; private set; } = "Catppuccin Mocha";

        /// <summary>
        /// The constructor is private, so Instance is the only object.
        /// </summary>
        private ThemeService() { }

        // ── Public API ────────────────────────────────────────────────────────
        public void Load()
        {
            // A missing file, or any read or parse error, keeps the in-memory values. A saved file
            // with a null field falls back to the default for that field only.
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json  = File.ReadAllText(ConfigPath);
                    var saved = JsonSerializer.Deserialize<SavedTheme>(json);
                    if (saved is not null)
                    {
                        CurrentPresetName = saved.PresetName ?? "Catppuccin Mocha";
                        Current           = saved.Colors ?? new ThemeColors();
                    }
                }
            }
            catch { /* fall back to defaults */ }

            // Runs even when nothing was loaded, so the resources always receive Current.
            Apply(Current);
        }

        public void Save()
        {
            try
            {
                // Creates the folder on first save. Any I/O or serialisation error is swallowed,
                // so a failed save gives no signal.
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);
                var saved = new SavedTheme { PresetName = CurrentPresetName, Colors = Current };
                // Writes indented JSON in the SavedTheme shape that Load reads.
                File.WriteAllText(ConfigPath,
                    JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { /* ignore */ }
        }

        public void ApplyPreset(string name)
        {
            // An unknown name leaves both the state and the resources unchanged.
            if (_presets.TryGetValue(name, out var preset))
            {
                CurrentPresetName = name;
                // The clone keeps later edits to Current from altering the stored preset.
                Current           = preset.Clone();
                Apply(Current);
            }
        }

        public void ApplyColors(ThemeColors colors, string presetName = "Custom")
        {
            CurrentPresetName = presetName;
            // Stores the caller's own object, so later changes to it show in Current but reach the
            // resources only on the next Apply.
            Current           = colors;
            Apply(colors);
        }

        /// <summary>
        /// An unknown name yields the default palette rather than null.
        /// </summary>
        public static ThemeColors GetPreset(string name) =>
            _presets.TryGetValue(name, out var p) ? p.Clone() : new ThemeColors();

        // ── Apply to WPF resources ────────────────────────────────────────────
        private static void Apply(ThemeColors c)
        {
            // With no WPF Application, nothing is applied, but callers have still updated Current
            // and CurrentPresetName.
            if (Application.Current is null) return;
            // Writes go to the application-level dictionary and replace any brush already stored
            // under each key.
            var res = Application.Current.Resources;

            SetBrush(res, "ThemeBgBase",        c.BgBase);
            SetBrush(res, "ThemeBgSurface",     c.BgSurface);
            SetBrush(res, "ThemeBgOverlay",     c.BgOverlay);
            SetBrush(res, "ThemeBgHighlight",   c.BgHighlight);
            SetBrush(res, "ThemeBgSubtle",      c.BgSubtle);
            SetBrush(res, "ThemeBgLogPanel",    c.BgLogPanel);
            SetBrush(res, "ThemeTextPrimary",   c.TextPrimary);
            SetBrush(res, "ThemeTextSecondary", c.TextSecondary);
            SetBrush(res, "ThemeAccent",        c.Accent);
            SetBrush(res, "ThemeAccentHover",   c.AccentHover);
            SetBrush(res, "ThemeAccentFg",      c.AccentFg);
            SetBrush(res, "ThemeDanger",        c.Danger);
            SetBrush(res, "ThemeDangerHover",   c.DangerHover);
            SetBrush(res, "ThemeSuccess",       c.Success);
            SetBrush(res, "ThemeInfo",          c.Info);
        }

        private static void SetBrush(ResourceDictionary res, string key, string hex)
        {
            // ColorConverter accepts strings such as "#1e1e2e". An invalid string throws, the
            // throw is swallowed, and the key keeps its previous brush (or stays absent).
            try { res[key] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }
            catch { /* ignore invalid hex */ }
        }

        /// <summary>
        /// Static initialisers run in the order they are written, so Instance is built before this
        /// path is set. This works because the constructor does not read the path.
        /// </summary>
        private static readonly string ConfigPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PSMan", "theme.json");
    }

    /// <summary>
    /// Shape of theme.json. Both members are nullable because a file may leave them out, and Load
    /// falls back for each one.
    /// </summary>
    public class SavedTheme
    {
        public string?       PresetName { get; set; }
        public ThemeColors?  Colors     { get; set; }
    }
}
