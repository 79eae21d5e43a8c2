/*
 * Checks settings persistence and defaults, feature switches and lite mode, hotkey parsing and
 * printing, and the render-failure guard. Each test instance redirects the settings directory
 * through AppContext to its own temp folder, so Load and Save touch only that folder. Dispose
 * undoes the redirect, resets the static language and deletes the folder. Features and Lang are
 * static, so their state is reset or restored at the end of each test that changes it.
 */
using System.Runtime.InteropServices;
using OldSnap.Core;
using Xunit;

namespace OldSnap.Tests;

/// <summary>The settings every page reads and writes, the feature switches and lite mode, the hotkey
/// combinations, and the rule that moves the UI to software rendering after display errors.</summary>
public sealed class SettingsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the Guid gives each test a separate folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "oldsnap-settings-" + Guid.NewGuid().ToString("N"));

    public SettingsTests() => AppContext.SetData("OldSnap.SettingsDirectory", _dir);

    public void Dispose()
    {
        // Clearing the data removes the override, so later code no longer sees this folder.
        AppContext.SetData("OldSnap.SettingsDirectory", null);
        // Loading settings sets the static language (see the Lang.Code check below), and it would
        // otherwise carry over into other tests.
        Lang.Setting = "auto";
        if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
    }

    /// <summary>
    /// This is the file Save writes; the tests read it raw and also plant broken JSON in it.
    /// </summary>
    string File_ => Path.Combine(_dir, "settings.json");

    [Fact]
    public void SavedSettingsLoadBack()
    {
        // No file exists yet, so this starts from the defaults.
        var s = AppSettings.Load();
        s.Language = "en";
        s.PinHotkey = HotkeyDef.Parse("Ctrl+Alt+P");
        s.RecordFps = 60;
        s.Dim = 0.55;
        s.SaveMode = "fixed";
        s.Sizes["pen"] = 9;
        s.Styles["t.bold"] = 1;
        s.FeaturesOff.Add("scroll");
        s.Save();

        var back = AppSettings.Load();
        Assert.Equal("en", back.Language);
        Assert.Equal("en", Lang.Code);                                   // the language is taken on load
        Assert.Equal(HotkeyDef.Parse("Ctrl+Alt+P"), back.PinHotkey);
        Assert.Equal(HotkeyDef.Parse("Ctrl+D1"), back.CaptureHotkey);    // untouched default survives
        Assert.Equal((60, 0.55, "fixed"), (back.RecordFps, back.Dim, back.SaveMode));
        Assert.Equal(9, back.SizeOf("pen"));
        Assert.Equal(1, back.StyleOf("t.bold"));
        Assert.Equal(new[] { "scroll" }, back.FeaturesOff);
        Assert.Contains("\"Ctrl+Alt+P\"", File.ReadAllText(File_));   // hotkeys are stored as their text
    }

    [Fact]
    public void SaveSoonIsWrittenByFlushPendingSave()
    {
        var s = AppSettings.Load();
        s.Accent = "#2F6FED";
        s.SaveSoon();
        // The Load that follows reads the file, so the assertion passes only if the flush wrote
        // the pending change right away.
        s.FlushPendingSave();                          // what exit and restart do before the debounce ends
        Assert.Equal("#2F6FED", AppSettings.Load().Accent);
    }

    [Fact]
    public void MissingOrBrokenFileGivesDefaults()
    {
        var missing = AppSettings.Load();
        Assert.Equal("Ctrl+1", missing.CaptureHotkey.ToString());
        Assert.Equal("Ctrl+4", missing.OcrHotkey.ToString());
        Assert.Equal(AppSettings.Ranges["mosaic"][0], missing.SizeOf("mosaic"));
        Assert.Equal(1, missing.StyleOf("t.style", 1));

        Directory.CreateDirectory(_dir);
        // This JSON is cut off mid-value, and Load falls back to defaults for every field,
        // including the Language value before the break.
        File.WriteAllText(File_, "{ \"Language\": \"zh\", \"RecordFps\": ");
        var broken = AppSettings.Load();
        Assert.Equal("auto", broken.Language);
        Assert.Equal(30, broken.RecordFps);
    }

    [Fact]
    public void LiteModeKeepsOnlyCoreFeaturesAndUserSwitchesStay()
    {
        var s = AppSettings.Load();
        // The user switch is stored in the loaded settings' FeaturesOff, which is why that list is
        // empty again at the end of this test.
        Features.SetUserOn("pen", false);
        Assert.False(Features.On("pen"));
        Assert.True(Features.On("ocr"));
        // Core actions and a null id always count as on.
        foreach (var always in new[] { "undo", "save", "copy", "close", null })
            Assert.True(Features.On(always));

        // Setting LiteMode on the settings object changes what Features answers immediately, with
        // no Save.
        s.LiteMode = true;
        Assert.False(Features.Effects);
        Assert.False(Features.On("ocr"));              // lite turns it off although the user has it on
        Assert.True(Features.UserOn("ocr"));
        Assert.True(Features.On("pin"));
        Assert.True(Features.On("rect"));
        Assert.False(Features.On("pen"));              // the user's own switch still counts in lite mode
        // These six are the features lite mode turns off, sorted by id.
        Assert.Equal(new[] { "ai", "ocr", "record", "redact", "scroll", "translate" },
            Features.All.Where(f => !Features.KeptInLite(f.Id)).Select(f => f.Id).Order());

        s.LiteMode = false;
        Features.SetUserOn("pen", true);
        Assert.True(Features.On("pen"));
        Assert.Empty(s.FeaturesOff);
    }

    [Fact]
    public void HotkeysParseAndPrint()
    {
        var d = HotkeyDef.Parse("Ctrl+D1");
        Assert.Equal("Ctrl+1", d.ToString());
        // Case, spaces and a bare digit versus its D-prefixed name all parse to the same
        // combination.
        Assert.Equal(d, HotkeyDef.Parse(" ctrl + 1 "));
        var a = HotkeyDef.Parse("Alt+Ctrl+a");
        Assert.True(a.Ctrl && a.Alt && !a.Shift && !a.Win);
        Assert.Equal("Ctrl+Alt+A", a.ToString());      // modifiers always print in Ctrl, Alt, Shift, Win order
        Assert.Equal("F1", HotkeyDef.Parse("F1").ToString());
        // Prior and PageUp are both accepted for the key printed as PgUp.
        Assert.Equal("Shift+Win+PgUp", HotkeyDef.Parse("Win+Shift+Prior").ToString());
        Assert.Equal(HotkeyDef.Parse("Ctrl+PageUp"), HotkeyDef.Parse("Ctrl+PgUp"));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl+Shift")]
    [InlineData("Ctrl+Foo")]
    [InlineData("Ctrl+A+B")]
    [InlineData("Hyper+A")]
    [InlineData("F25")]
    public void EmptyOrUnknownCombinationIsEmpty(string? text)
    {
        var d = HotkeyDef.Parse(text);
        Assert.True(d.IsEmpty);
        Assert.Equal("", d.ToString());
    }

    [Fact]
    public void SoftwareRenderingAfterTwoFailuresInSevenDays()
    {
        // A fresh AppSettings with no Load writes nothing to disk.
        var s = new AppSettings();
        var now = DateTime.UtcNow;
        RenderGuard.Record(s, now.AddDays(-8));        // too old to count, and dropped by the next record
        RenderGuard.Record(s, now.AddMinutes(-5));
        Assert.Equal(1, RenderGuard.RecentFailures(s));
        Assert.False(RenderGuard.UseSoftware(s));

        RenderGuard.Record(s, now);
        Assert.Equal(2, RenderGuard.RecentFailures(s));
        Assert.True(RenderGuard.UseSoftware(s));
        // Failures are kept as a ';'-separated list, and the 8-day-old entry was pruned, leaving
        // two.
        Assert.Equal(2, s.RenderFailures.Split(';').Length);

        // "gpu" and "software" override the failure count; only "auto" goes by it.
        s.UiRender = "gpu";
        Assert.False(RenderGuard.UseSoftware(s));      // the user's choice wins
        s.UiRender = "software";
        // Entries that do not parse count as no recent failures, as the zero under "auto" shows.
        s.RenderFailures = "garbage;";
        Assert.True(RenderGuard.UseSoftware(s));
        s.UiRender = "auto";
        Assert.Equal(0, RenderGuard.RecentFailures(s));
    }

    [Fact]
    public void RenderFailuresAreToldFromOtherErrors()
    {
        var uce = new COMException("UCEERR_RENDERTHREADFAILURE", unchecked((int)0x88980406));
        Assert.True(RenderGuard.IsRenderFailure(uce));
        // An inner exception is checked too, while another COMException with a different HResult
        // and message is not counted.
        Assert.True(RenderGuard.IsRenderFailure(new InvalidOperationException("wrapped", uce)));
        Assert.False(RenderGuard.IsRenderFailure(new COMException("other", unchecked((int)0x80004005))));
        Assert.False(RenderGuard.IsRenderFailure(new NullReferenceException()));
    }
}
