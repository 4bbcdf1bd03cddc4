/*
 * Translates user-facing text by looking English strings up in a per-language table, and
 * translates text already on screen again when the language changes. Text formats each result and
 * remembers it with its English key and arguments. Apply walks a logical tree and uses that
 * memory, plus a per-element record of what it last showed, to find each element's English
 * original, so switching languages back and forth never translates a translation. TextBlocks
 * registered through MarkLiveText are skipped by Apply and are refreshed instead by SetLanguage
 * through RetranslateLiveTexts. A single shared instance, Current, serves the whole app.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace FreeVideoConverter.Services;

public sealed record LanguageOption(string Code, string NativeName);

/// <summary>
/// English is the key of every text; other languages come from embedded Languages/{code}.json tables and fall
/// back to English for anything they lack.
/// </summary>
public sealed class LocalizationService
{
    /// <summary>
    /// Cap on remembered produced texts. When it is reached the whole map is cleared rather than
    /// trimmed, so an older code-set text can no longer be found by TryGetProduced.
    /// </summary>
    private const int RememberedTexts = 4096;
    /// <summary>
    /// Weak references, so registering a TextBlock does not keep its window alive; dead entries are
    /// pruned on each registration. Guarded by locking the list itself.
    /// </summary>
    private static readonly List<WeakReference<object>> LiveTexts = [];
    /// <summary>
    /// Per element and per property name, this holds the English original, its arguments and the
    /// text last shown; the weak table lets entries go away with their elements.
    /// </summary>
    private static readonly ConditionalWeakTable<object, Dictionary<string, AppliedText>> AppliedTexts = new();
    /// <summary>
    /// Maps each produced, translated and formatted string back to its English key and arguments.
    /// When two keys produce identical output, the later one overwrites the earlier.
    /// </summary>
    private readonly Dictionary<string, (string English, object[] Arguments)> _produced = [];
    private readonly Lock _gate = new();
    private Dictionary<string, string> _translations = [];

    public static LocalizationService Current { get; } = new();

    public static IReadOnlyList<LanguageOption> Languages { get; } = [new("en", "English"), new("de", "Deutsch")];

    public string LanguageCode { get; private set; } = "en";

    public void SetLanguage(string? code)
    {
        // An unknown or null code falls back to the first entry, English. A missing resource gives
        // an empty table, so every text shows in English.
        var language = Languages.FirstOrDefault(option => option.Code == code) ?? Languages[0];
        using var stream = typeof(LocalizationService).Assembly.GetManifestResourceStream($"FreeVideoConverter.Languages.{language.Code}.json");
        var translations = stream is null ? [] : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? [];
        // The code and the table are swapped together under the gate, so a concurrent Text call
        // never pairs one language's culture with another language's table.
        lock (_gate) (LanguageCode, _translations) = (language.Code, translations);
        if (LiveTexts.Count > 0) RetranslateLiveTexts();
    }

    public string Text(string english, params object[] arguments)
    {
        lock (_gate)
        {
            var format = _translations.GetValueOrDefault(english, english);
            // Formatting uses the chosen language's culture; for example, {0:N1} with 1.5 gives
            // "1,5" under de.
            var text = arguments.Length == 0 ? format : string.Format(CultureInfo.GetCultureInfo(LanguageCode), format, arguments);
            // Remembered so a code-set text can be translated again after a language switch.
            if (_produced.Count >= RememberedTexts) _produced.Clear();
            _produced[text] = (english, arguments);
            return text;
        }
    }

    public string PresetName(string name) => Text(name);

    /// <summary>Registers a TextBlock whose text the code sets, so a language switch re-translates it.</summary>
    public static void MarkLiveText(TextBlock text)
    {
        lock (LiveTexts)
        {
            LiveTexts.RemoveAll(reference => !reference.TryGetTarget(out _));
            LiveTexts.Add(new WeakReference<object>(text));
        }
    }

    /// <summary>Translates titles, texts, contents and headers under root from their English originals.</summary>
    public void Apply(DependencyObject root)
    {
        switch (root)
        {
            case Window window:
                ApplyText(window, nameof(Window.Title), window.Title, value => window.Title = value);
                break;
            // Live TextBlocks belong to RetranslateLiveTexts. Returning here also skips their
            // children.
            case TextBlock block when IsLive(block):
                return;
            // Only a TextBlock made purely of Runs is translated as a whole. Any other TextBlock
            // falls through, and its children are walked one by one.
            case TextBlock block when block.Inlines.All(inline => inline is Run):
                ApplyText(block, nameof(TextBlock.Text), block.Text, value => block.Text = value);
                return;
            case Run run:
                ApplyText(run, nameof(Run.Text), run.Text, value => run.Text = value);
                break;
            case HeaderedItemsControl { Header: string header } headered:
                ApplyText(headered, nameof(HeaderedItemsControl.Header), header, value => headered.Header = value);
                break;
            case HeaderedContentControl { Header: string header } headered:
                ApplyText(headered, nameof(HeaderedContentControl.Header), header, value => headered.Header = value);
                break;
        }
        // Checked after the switch so that a headered content control gets both its header and its
        // string content translated.
        if (root is ContentControl { Content: string content } control)
            ApplyText(control, nameof(ContentControl.Content), content, value => control.Content = value);
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            Apply(child);
    }

    /// <summary>
    /// Example: a button first showing "Open" is recorded as English "Open" and then shown as its
    /// German text T. On switching back to en, the current text still equals the recorded T, so the
    /// record gives back "Open" instead of looking T up as a key.
    /// </summary>
    private void ApplyText(object element, string property, string current, Action<string> set)
    {
        // Blank text has nothing to translate and gets no record.
        if (string.IsNullOrWhiteSpace(current)) return;
        var applied = AppliedTexts.GetOrCreateValue(element);
        // Text still showing what was applied last keeps its original; text the code changed since then is
        // looked up among the produced texts, else taken as a new English original.
        if (!applied.TryGetValue(property, out var original) || original.Shown != current)
            original = TryGetProduced(current, out var produced) ? new(produced.English, produced.Arguments, current) : new(current, [], current);
        var translated = Text(original.English, original.Arguments);
        // Stores the new shown text so that the next pass recognises it as its own.
        applied[property] = original with { Shown = translated };
        // Writes the property only when the text actually changes.
        if (translated != current) set(translated);
    }

    private bool TryGetProduced(string text, out (string English, object[] Arguments) produced)
    {
        lock (_gate) return _produced.TryGetValue(text, out produced);
    }

    private static bool IsLive(TextBlock block)
    {
        lock (LiveTexts) return LiveTexts.Any(reference => reference.TryGetTarget(out var target) && ReferenceEquals(target, block));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RetranslateLiveTexts()
    {
        List<TextBlock> blocks;
        // Targets are copied out under the lock and updated outside it, so the lock is not held
        // while Text is set.
        lock (LiveTexts) blocks = LiveTexts.Select(reference => reference.TryGetTarget(out var target) ? target as TextBlock : null).OfType<TextBlock>().ToList();
        // A block whose current text was never produced by Text, or was forgotten when the cap
        // cleared the map, keeps its text.
        foreach (var block in blocks)
            if (TryGetProduced(block.Text, out var produced))
                block.Text = Text(produced.English, produced.Arguments);
    }

    /// <summary>
    /// Shown is the text ApplyText last wrote. It tells an untouched element apart from one whose
    /// text the code has changed since.
    /// </summary>
    private sealed record AppliedText(string English, object[] Arguments, string Shown);
}
