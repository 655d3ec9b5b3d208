using System.Text.RegularExpressions;
using Godot;
using OS = Godot.OS;

namespace CortexZero.UI;

/// <summary>
/// Phone/PWA-only text pass. Keyboard/mouse hints written with [brackets] and "Click"
/// phrasing are rewritten into touch wording when a message is looked up. The runtime
/// translation is only registered when the touch probe is active.
/// </summary>
public partial class TouchUiTranslation : Translation
{
    /// <summary>UI scale factor for touch devices.</summary>
    public const float UiScale = 1.3f;

    /// <summary>
    /// Non-null once registered; keeps Install from adding a second copy.
    /// </summary>
    private static TouchUiTranslation _installed;

    /// <summary>True on a mobile device, or when Godot is started with the user argument
    /// `--touch-ui` or `--autotest=touchui`.</summary>
    public static bool IsTouch { get; } = OS.HasFeature("mobile") ||
        System.Linq.Enumerable.Any(OS.GetCmdlineUserArgs(), arg =>
            arg == "--touch-ui" || arg == "--autotest=touchui");

    /// <summary>Registers the runtime translation once, on touch only, using the current locale.</summary>
    public static void Install()
    {
        if (!IsTouch || _installed != null) return;
        _installed = new TouchUiTranslation { Locale = TranslationServer.GetLocale() };
        TranslationServer.AddTranslation(_installed);
    }

    public override StringName _GetMessage(StringName srcMessage, StringName context)
    {
        string src = srcMessage;
        string dst = Adapt(src);
        // Returning an empty StringName for unchanged text lets the server fall back to other
        // translations instead of claiming the message.
        return dst == src ? new StringName() : new StringName(dst);
    }

    /// <summary>Rewrites a screen string for touch input; results are cached.</summary>
    public static string Adapt(string text)
    {
        // Cheap prefilter: text with no bracket, no "lick" in any case, no "(Ctrl)" and no "ESC TO
        // SKIP" cannot match any pattern below, so it skips regex work and the cache.
        if (text.Length == 0 ||
            (text.IndexOf('[') < 0 &&
             text.IndexOf("lick", System.StringComparison.OrdinalIgnoreCase) < 0 &&
             !text.Contains("(Ctrl)") && !text.Contains("ESC TO SKIP")))
            return text;
        if (Cache.TryGetValue(text, out string cached)) return cached;

        string dst = text;
        // Phrase rules run in array order, before the Click pass, so "Click or tap" becomes "Tap"
        // rather than "tap or tap"; the catch-all bracket rule must stay last.
        foreach ((Regex re, string rep) in Phrases) dst = re.Replace(dst, rep);
        dst = Click.Replace(dst, match =>
        {
            string word = match.Groups[1].Value, suffix = match.Groups[2].Value;
            // Only the matched group is inspected, so word is always "click", "Click" or "CLICK";
            // word[1] == 'L' tells upper case from title case.
            bool title = word[0] == 'C';
            string baseWord = title ? (word[1] == 'L' ? "TAP" : "Tap") : "tap";
            // Doubles the p to keep spelling: "Clicked" becomes "Tapped", "CLICKING" becomes
            // "TAPPING"; "s" passes through, giving "taps".
            string suffixVerb = suffix.ToLowerInvariant() switch
            {
                "ed" => baseWord == "TAP" ? "PED" : "ped",
                "ing" => baseWord == "TAP" ? "PING" : "ping",
                _ => suffix,
            };
            return baseWord + suffixVerb;
        });
        // Clearing everything past 4096 entries bounds memory when many distinct strings are
        // looked up; later lookups simply repopulate.
        if (Cache.Count > 4096) Cache.Clear();
        return Cache[text] = dst;
    }

    static readonly (Regex, string)[] Phrases =
    {
        (new Regex(@"CLICK · TAP · SPACE "), "TAP "),
        (new Regex(@"\s+ESC TO SKIP"), ""),
        (new Regex(@"\[B\] reopens this briefing"), "BRIEF reopens this briefing"),
        (new Regex(@"[Cc]lick or tap"), "Tap"),
        (new Regex(@"right-click"), "tap open ground"),
        (new Regex(@"\[X to switch\]"), "(tap its weapon card)"),
        // Whatever keys remain, never show desktop bindings.
        (new Regex(@"\s*\[(?:[QERXCVBF1-7]|TAB|ESC|SPACE|Space|CTRL|SHIFT|F1)\]|\s*\(Ctrl\)"), ""),
    };

    /// <summary>Matches "click" in lower, title or upper case, with an optional "left-" prefix
    /// and an optional plural/past/progressive suffix; replaced by "tap" in the same case.</summary>
    static readonly Regex Click = new(@"\b(?:left-|Left-|LEFT-)?(click|Click|CLICK)(s|S|ed|ED|ing|ING)?\b");
    static readonly System.Collections.Generic.Dictionary<string, string> Cache = new();
}
