/*
 * Checks the UI localization layer: the bundled language packs pass validation, the supported
 * languages are English then Russian, and unknown codes normalize to English. Other tests pin that
 * every key and format template the application reads exists in both packs. They also check that
 * Translate turns text in either language into the requested one, including multi-line and
 * composed strings, while unknown text passes through unchanged. Presentation helpers must format
 * numbers and plural forms per language. One test climbs from the test output folder to read
 * MainWindow.xaml and requires every visible label in it to translate into Russian.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class LocalizationTests
{
    [Fact]
    public void PacksLoadValidateAndOfferEnglishThenRussian()
    {
        Assert.Empty(UiLocalization.ValidateLanguagePacks());
        Assert.Equal(
            new[] { new UiLanguageOption("en", "English"), new UiLanguageOption("ru", "Русский") },
            UiLocalization.SupportedLanguages);
        // An unsupported code falls back to "en", and the match ignores case, so "RU" gives "ru".
        Assert.Equal("en", UiLocalization.Normalize("de"));
        Assert.Equal("ru", UiLocalization.Normalize("RU"));
    }

    [Fact]
    public void EveryKeyTheCodeReadsIsInBothPacks()
    {
        // Plain keys and literal texts; each must be known to HasText.
        string[] texts =
        {
            "Action.Cancel", "The current shortcuts have not been changed.", "System shortcuts cannot be changed",
            "Configure this shortcut", "Could not complete the export.", "Open video", "Move video to",
            "The temporary file could not be deleted; it remains beside the output with the .obdebex- marker.",
            "Export shortcut profile", "Import shortcut profile", "the Open button", "Open subtitles", "Cancelling…",
            "Stopping processing and cleaning up temporary data…", "The source video has not been changed.",
            "Synchronization disabled", "Video B is loading…", "Some technical properties could not be read",
            "Check the export settings", "Language", "Fast clipping", "Precise clipping", "Export to target size",
            "Size limit exceeded"
        };
        // Keys with {0}/{1} placeholders, checked with HasTemplate; a few are Russian source
        // strings, so templates are keyed in either language.
        string[] templates =
        {
            "Move → {0}", "Drop a video or press {0}", "What you can do: {0}",
            "The file \"{0}\" already exists. Replace it with the new clip?\n\nThe source video will not be changed.",
            "Fitting to target size… {0}%", "Processing video… {0}%",
            "The encoded clip is {0}, exceeding the {1} limit. Increase the target size and try again.",
            "{0} frames will be decoded · 1 contact sheet will be created · {1}", "Files to create: {0} · {1}",
            "Frames: {0} · estimated space up to {1}", " · new names: {0}", "Done · files: {0}",
            "Could not complete the export. Files already saved: {0}.", "Clip {0} · size target: up to {1}",
            "Clip {0} · final size depends on re-encoding", "Clip {0} · final size is not known yet",
            "Clip {0} · approximately {1} from source bitrate", "Clip saved · {0} · {1}",
            "{0} GB", "{0} MB", "{0} KB", "{0} B", "{0} marker", "{0} markers", "Marker.Count.Few", "Zoom {0}%",
            "Цель: до {0} · видео {1} Мбит/с · перекодирование H.264/AAC.",
            "Быстрая обрезка: примерно {0} по битрейту исходника. Границы зависят от ключевых кадров."
        };
        Assert.All(texts, key => Assert.True(UiLocalization.HasText(key), key));
        Assert.All(templates, key => Assert.True(UiLocalization.HasTemplate(key), key));
    }

    [Fact]
    public void RussianLiteralsAndBuiltStringsComeOutEnglish()
    {
        Assert.Equal("Open a video first", UiLocalization.Translate("Сначала открой видео", "en"));
        Assert.Equal("Сначала открой видео", UiLocalization.Translate("Сначала открой видео", "ru"));
        Assert.Equal("Открыть видео", UiLocalization.Translate("Open video", "ru"));
        Assert.Equal("Playback", UiLocalization.Translate("Воспроизведение", "en"));
        // Composed strings are translated in parts: the timecode after the separator is kept and
        // only the label changes.
        Assert.Equal("Marker · 00:00:01.500", UiLocalization.Translate("Маркер · 00:00:01.500", "en"));
        Assert.Equal("Already running: Moving the video", UiLocalization.Translate("Уже выполняется: Перенос видео", "en"));
        Assert.Equal("The action “Open help” cannot be unassigned.",
            UiLocalization.Translate("Нельзя отключить действие «Открыть подсказки».", "en"));
        // Multi-line input is translated line by line and rejoined with \n.
        Assert.Equal("Open a video first\nFile copied", UiLocalization.Translate("Сначала открой видео\nФайл скопирован", "en"));
        // Text with no entry in either pack comes back unchanged.
        Assert.Equal("Нечто без перевода", UiLocalization.Translate("Нечто без перевода", "en"));
        // Get with an unknown key returns the key itself.
        Assert.Equal("No.Such.Key", UiLocalization.Get("ru", "No.Such.Key"));
    }

    [Fact]
    public void FormatPicksTheLanguageAndItsNumbers()
    {
        // 1536 bytes is 1.5 KB; the decimal separator follows the language, a point in English and
        // a comma in Russian.
        Assert.Equal("Clip saved · 00:05 · 1.5 KB", ClipExportPresentation.BuildCompletionSummary("en", "00:05", 1536));
        Assert.Equal("Фрагмент сохранён · 00:05 · 1,5 КБ", ClipExportPresentation.BuildCompletionSummary("ru", "00:05", 1536));
        Assert.StartsWith("Quick trim: about 2 MB", ClipExportPresentation.BuildSizeSummary("en", 2 * 1024 * 1024, false, false, null, 1000));
        Assert.StartsWith("Быстрая обрезка: примерно 2 МБ", ClipExportPresentation.BuildSizeSummary("ru", 2 * 1024 * 1024, false, false, null, 1000));
        // A size of 0 with both flags true produces a prompt to enter megabytes instead of a size
        // summary.
        Assert.Equal("Enter the size as a number of megabytes.", ClipExportPresentation.BuildSizeSummary("en", 0, true, true, null, 60000));
    }

    [Fact]
    public void EveryTextOfTheWindowXamlComesOutRussian()
    {
        // Walks upward from the test binaries until it reaches a folder that contains
        // src/MainWindow.xaml.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "src", "MainWindow.xaml"))) directory = directory.Parent!;
        // Collects Content, Header and ToolTip attributes, Text on TextBlock, and the Value of any
        // Setter whose Property is Content or ToolTip. It skips elements under a Uid of
        // NoLocalization and values starting with '{' (bindings and markup extensions).
        var texts = XDocument.Load(Path.Combine(directory.FullName, "src", "MainWindow.xaml")).Descendants()
            .Where(element => !element.AncestorsAndSelf().Any(e => (string?)e.Attribute("Uid") == "NoLocalization"))
            .SelectMany(element => element.Name.LocalName == "Setter"
                ? element.Attributes("Value").Where(_ => (string?)element.Attribute("Property") is "Content" or "ToolTip")
                : element.Attributes().Where(a => a.Name.LocalName is "Content" or "Header" or "ToolTip"
                    || (a.Name.LocalName == "Text" && element.Name.LocalName == "TextBlock")))
            .Select(attribute => attribute.Value)
            .Where(text => !text.StartsWith('{'))
            .Distinct();
        // Symbols, numbers, points A/B, format names, ObdeBex and the code's own "Stats" stay as they are.
        Assert.All(texts, text => Assert.True(
            Regex.IsMatch(Regex.Replace(text, @"ObdeBex|Stats|WebP|JPEG|PNG|MP4|MKV|CC|\b[AB]\b", ""), "[A-Za-z]")
                ? Regex.IsMatch(UiLocalization.Translate(text, "ru"), @"\p{IsCyrillic}{2}")
                : UiLocalization.Translate(text, "ru") == text,
            text));
    }

    [Theory]
    [InlineData(1, "ru", "1 маркер")]
    [InlineData(3, "ru", "3 маркера")]
    [InlineData(5, "ru", "5 маркеров")]
    [InlineData(11, "ru", "11 маркеров")]
    [InlineData(1, "en", "1 marker")]
    [InlineData(3, "en", "3 markers")]
    public void MarkerCountsAgree(int count, string language, string expected)
    {
        Assert.Equal(expected, UiLocalization.FormatMarkerCount(count, language));
    }
}
