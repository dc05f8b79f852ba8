/*
 * Builds, saves and reloads complete maps from action id to gesture, where null means the action
 * is unbound. Create starts from each definition's default or minimal gesture, and for two preset
 * kinds it overlays fixed shortcuts through Assign, which moves a gesture away from its other
 * holders. Capture turns a map into storable text. TryRestore rebuilds a map from the factory
 * default plus the saved text, then hands it to KeyBindingRules.Validate. Validate rejects an
 * unbound critical action, a changed locked one, or one gesture bound to two actions.
 */
using System.Linq;
using System.Windows.Input;

namespace GlassVideoPlayer;

internal static class KeyBindingPresetService
{
    /// <summary>
    /// Only Minimal reads MinimalGesture; every other kind starts from DefaultGesture, and only
    /// VlcLike and Editing get overrides. ToDictionary throws if two definitions share an id,
    /// ignoring case.
    /// </summary>
    public static Dictionary<string, HotkeyGesture?> Create(
        IReadOnlyList<KeyBindingDefinition> definitions,
        KeyBindingPresetKind kind)
    {
        var bindings = definitions.ToDictionary(
            static definition => definition.Id,
            definition => kind == KeyBindingPresetKind.Minimal
                ? definition.MinimalGesture
                : definition.DefaultGesture,
            StringComparer.OrdinalIgnoreCase);

        switch (kind)
        {
            case KeyBindingPresetKind.VlcLike:
                ApplyVlcLike(definitions, bindings);
                break;
            case KeyBindingPresetKind.Editing:
                ApplyEditing(definitions, bindings);
                break;
        }

        return bindings;
    }

    /// <summary>
    /// Every definition gets an entry, and an unbound or absent action is written as null.
    /// TryRestore can then tell an explicitly cleared action from one added after the preset was
    /// saved.
    /// </summary>
    public static StoredBindingPreset Capture(
        string name,
        IReadOnlyList<KeyBindingDefinition> definitions,
        IReadOnlyDictionary<string, HotkeyGesture?> bindings) =>
        new()
        {
            Name = string.IsNullOrWhiteSpace(name) ? "Мой пресет" : name.Trim(),
            Bindings = definitions.ToDictionary(
                static definition => definition.Id,
                definition => bindings.TryGetValue(definition.Id, out var gesture)
                    ? gesture?.ToStorageString()
                    : null,
                StringComparer.OrdinalIgnoreCase)
        };

    public static bool TryRestore(
        StoredBindingPreset? stored,
        IReadOnlyList<KeyBindingDefinition> definitions,
        out Dictionary<string, HotkeyGesture?> bindings,
        out string error)
    {
        // Starts from the factory map so that actions missing from the saved text keep their
        // defaults. The out parameter refers to this same dictionary.
        var restored = Create(definitions, KeyBindingPresetKind.ObdeBexDefault);
        bindings = restored;

        // Only version 1 is accepted.
        if (stored is null || stored.Version != 1 || stored.Bindings is null)
        {
            error = "Сохранённый пресет отсутствует или повреждён.";
            return false;
        }

        // Re-keys the saved map case-insensitively to match definition ids. This replaces the
        // dictionary on the caller's object and throws if two saved ids differ only by case.
        stored.Bindings = new Dictionary<string, string?>(stored.Bindings, StringComparer.OrdinalIgnoreCase);
        // Saved ids with no matching definition are ignored, and a blank value unbinds the action.
        foreach (var definition in definitions)
        {
            if (!stored.Bindings.TryGetValue(definition.Id, out var value))
                continue;

            if (string.IsNullOrWhiteSpace(value))
            {
                restored[definition.Id] = null;
                continue;
            }

            // One unreadable gesture rejects the whole preset rather than skipping that action.
            if (!HotkeyGesture.TryParse(value, out var gesture))
            {
                error = $"Повреждён бинд действия «{definition.DisplayName}».";
                return false;
            }

            restored[definition.Id] = gesture;
        }

        // For example, a new action defaulting to F loses it if the saved preset gives F to
        // another action. If that new action is critical, Validate then rejects the preset.
        foreach (var definition in definitions.Where(item => !stored.Bindings.ContainsKey(item.Id)))
        {
            if (!restored.TryGetValue(definition.Id, out var gesture) ||
                gesture is null)
                continue;

            // Keep the factory binding for a newly added command unless another
            // action is assigned to that gesture in the saved preset.
            var conflictsWithSavedBinding = definitions.Any(existing =>
                !string.Equals(existing.Id, definition.Id, StringComparison.OrdinalIgnoreCase) &&
                stored.Bindings.ContainsKey(existing.Id) &&
                restored.TryGetValue(existing.Id, out var existingGesture) &&
                existingGesture == gesture);

            if (conflictsWithSavedBinding)
                restored[definition.Id] = null;
        }

        // Validation runs on the merged map, so a saved preset that unbinds a critical action or
        // moves a locked one fails here.
        if (!KeyBindingRules.Validate(definitions, restored, out error))
            return false;

        error = string.Empty;
        return true;
    }

    /// <summary>
    /// Order matters, because each Assign unbinds earlier holders of the same gesture, and null
    /// entries leave those actions unbound. An assignment that would take a gesture from a critical
    /// or locked action is skipped without notice.
    /// </summary>
    private static void ApplyVlcLike(
        IReadOnlyList<KeyBindingDefinition> definitions,
        Dictionary<string, HotkeyGesture?> bindings)
    {
        Assign(definitions, bindings, "interface.help", new HotkeyGesture(Key.H, ModifierKeys.Control));
        Assign(definitions, bindings, "window.fullscreen", new HotkeyGesture(Key.F));
        Assign(definitions, bindings, "playlist.previous", new HotkeyGesture(Key.P));
        Assign(definitions, bindings, "playlist.next", new HotkeyGesture(Key.N));
        Assign(definitions, bindings, "playback.audio.next", new HotkeyGesture(Key.B));
        Assign(definitions, bindings, "playback.audio.previous", null);
        Assign(definitions, bindings, "playback.frame.next", new HotkeyGesture(Key.E));
        Assign(definitions, bindings, "playback.frame.previous", null);
        Assign(definitions, bindings, "playback.subtitle.delay.earlier", new HotkeyGesture(Key.G));
        Assign(definitions, bindings, "playback.subtitle.delay.later", new HotkeyGesture(Key.H));
        Assign(definitions, bindings, "playback.rate.down", new HotkeyGesture(Key.OemOpenBrackets));
        Assign(definitions, bindings, "playback.rate.up", new HotkeyGesture(Key.OemCloseBrackets));
    }

    private static void ApplyEditing(
        IReadOnlyList<KeyBindingDefinition> definitions,
        Dictionary<string, HotkeyGesture?> bindings)
    {
        Assign(definitions, bindings, "file.info", new HotkeyGesture(Key.I, ModifierKeys.Control));
        Assign(definitions, bindings, "playback.frame.previous", new HotkeyGesture(Key.OemComma));
        Assign(definitions, bindings, "playback.frame.next", new HotkeyGesture(Key.OemPeriod));
        Assign(definitions, bindings, "clip.point.a", new HotkeyGesture(Key.I));
        Assign(definitions, bindings, "clip.point.b", new HotkeyGesture(Key.O));
        Assign(definitions, bindings, "clip.jump.a", new HotkeyGesture(Key.I, ModifierKeys.Shift));
        Assign(definitions, bindings, "clip.jump.b", new HotkeyGesture(Key.O, ModifierKeys.Shift));
        Assign(definitions, bindings, "clip.quick", new HotkeyGesture(Key.S));
        Assign(definitions, bindings, "clip.advanced", new HotkeyGesture(Key.S, ModifierKeys.Control));
        Assign(definitions, bindings, "file.screenshot", new HotkeyGesture(Key.F12));
        Assign(definitions, bindings, "file.frames.advanced", new HotkeyGesture(Key.S, ModifierKeys.Control | ModifierKeys.Shift));
    }

    /// <summary>
    /// Unknown or locked ids are ignored. If a critical or locked action already holds the gesture,
    /// the call does nothing and the old binding stays. Otherwise every other holder is unbound
    /// first, so this call never leaves the gesture on two actions.
    /// </summary>
    private static void Assign(
        IReadOnlyList<KeyBindingDefinition> definitions,
        Dictionary<string, HotkeyGesture?> bindings,
        string actionId,
        HotkeyGesture? gesture)
    {
        var definition = definitions.FirstOrDefault(item =>
            string.Equals(item.Id, actionId, StringComparison.OrdinalIgnoreCase));
        if (definition is null || definition.IsLocked)
            return;

        gesture = gesture?.Normalize();
        if (gesture is not null)
        {
            var conflicting = definitions.FirstOrDefault(item =>
                !string.Equals(item.Id, actionId, StringComparison.OrdinalIgnoreCase) &&
                (item.IsCritical || item.IsLocked) &&
                bindings.TryGetValue(item.Id, out var value) &&
                value == gesture);
            if (conflicting is not null)
                return;

            foreach (var item in definitions.Where(item =>
                         !string.Equals(item.Id, actionId, StringComparison.OrdinalIgnoreCase) &&
                         bindings.TryGetValue(item.Id, out var value) &&
                         value == gesture))
                bindings[item.Id] = null;
        }

        // A null gesture simply unbinds the action.
        bindings[actionId] = gesture;
    }
}

internal static class KeyBindingRules
{
    /// <summary>
    /// Checks definitions in list order and reports only the first problem, and a missing id counts
    /// as unbound. Duplicates are found on normalized gestures, and the message names the earlier
    /// action first; two actions both on Ctrl+S fail with both display names.
    /// </summary>
    public static bool Validate(
        IReadOnlyList<KeyBindingDefinition> definitions,
        IReadOnlyDictionary<string, HotkeyGesture?> bindings,
        out string error)
    {
        var seen = new Dictionary<HotkeyGesture, KeyBindingDefinition>();
        foreach (var definition in definitions)
        {
            bindings.TryGetValue(definition.Id, out var gesture);
            if (definition.IsCritical && gesture is null)
            {
                error = $"Нельзя отключить действие «{definition.DisplayName}».";
                return false;
            }

            // The locked comparison uses the gesture as stored, before it is normalized.
            if (definition.IsLocked && gesture != definition.DefaultGesture)
            {
                error = $"Системное действие «{definition.DisplayName}» изменять нельзя.";
                return false;
            }

            if (gesture is null)
                continue;

            gesture = gesture.Normalize();
            if (seen.TryGetValue(gesture, out var existing))
            {
                error = $"Сочетание {gesture.ToDisplayString()} одновременно назначено действиям «{existing.DisplayName}» и «{definition.DisplayName}».";
                return false;
            }

            seen[gesture] = definition;
        }

        error = string.Empty;
        return true;
    }
}
