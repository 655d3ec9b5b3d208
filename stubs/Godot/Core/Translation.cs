// Stand-in for the Godot engine, written from the game's callers: Translation and TranslationServer.
using System;
using System.Collections.Generic;

namespace Godot;

public class Translation : Resource
{
    public string Locale { get; set; } = "en";
    public virtual StringName _GetMessage(StringName srcMessage, StringName context) => null;
}

public static class TranslationServer
{
    private static readonly List<Translation> _translations = new();

    public static void AddTranslation(Translation translation) => _translations.Add(translation);
    public static string GetLocale()
    {
        var lang = Environment.GetEnvironmentVariable("LANG");
        return string.IsNullOrEmpty(lang) || lang == "C" || lang == "POSIX" ? "en" : lang.Split('.')[0];
    }

    /// <summary>The first translation of the current language that knows the message; else the message.</summary>
    public static StringName Translate(StringName message, StringName context = null)
    {
        var locale = GetLocale();
        foreach (var t in _translations)
        {
            if (!(locale == t.Locale || locale.StartsWith(t.Locale + "_") || t.Locale.StartsWith(locale.Split('_')[0]))) continue;
            var m = t._GetMessage(message, context ?? "");
            if (m is not null && !m.IsEmpty) return m;
        }
        return message;
    }

    internal static void Reset() => _translations.Clear();
}
