/*
 * Shows a stack of speaker notices, each built as a panel with a coloured header, one or two
 * portraits and text revealed like a typewriter. Notices arrive from the event bus or from Push,
 * and both go through PushNotice. PushNotice drops exact repeats, replaces a notice with the same
 * key, and evicts the lowest-priority unpinned notice when the stack is full; Instruction notices
 * that cannot fit are queued instead. Each frame, _Process advances the reveal and age of every
 * notice in unscaled time, fades out expired unpinned notices, and retries one queued instruction.
 * LYRA letters at Instruction priority are pinned, and the cap always leaves room for one notice
 * beyond the pinned ones.
 */
using System.Collections.Generic;
using Godot;
using CortexZero.Core;

namespace CortexZero.UI;

public partial class DialogueToaster : VBoxContainer
{
    [Export] public int MaxLines { get; set; } = 4;
    [Export] public float LineSeconds { get; set; } = 8f;
    [Export] public float CharsPerSecond { get; set; } = 55f;

    /// <summary>
    /// Per-notice state: Age counts seconds since the notice was shown, and Reveal is the fraction
    /// of its text made visible so far, from 0 to 1.
    /// </summary>
    private sealed class Entry
    {
        public required Control Panel;
        public required Label Text;
        public required string Speaker;
        public required string Recipient;
        public LyraPriority Priority;
        public string Key = "";
        public bool IsInstruction;
        public bool Pinned;
        public float Age;
        public float Reveal;
    }

    private readonly List<Entry> _entries = new();
    /// <summary>
    /// Queued instructions keep only speaker, message and recipient, so on retry they come back
    /// through Push as Instruction with an empty key.
    /// </summary>
    private readonly Queue<(string, string, string)> _deferredInstructions = new();

    public override void _Ready()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        EventBus.Instance.LyraNotification += OnNotification;
    }

    public override void _ExitTree()
    {
        // Pairs with the subscription in _Ready so the bus stops calling this node once it leaves
        // the tree.
        EventBus.Instance.LyraNotification -= OnNotification;
    }

    private void OnNotification(string speaker, string message, string recipient, int priority, string key)
        => PushNotice(speaker, message, recipient, (LyraPriority)priority, key);

    public void Push(string speaker, string message, string recipient = "")
        => PushNotice(speaker, message, recipient, LyraPriority.Instruction, "");

    private void PushNotice(string speaker, string message, string recipient, LyraPriority priority, string key)
    {
        // An empty key matches any stored key, so an identical keyless notice is always dropped; a
        // keyed one is dropped only when its key matches too.
        if (_entries.Exists(e => e.Text.Text == message && e.Speaker == speaker && e.Recipient == recipient && (string.IsNullOrEmpty(key) || e.Key == key)))
            return;

        // A keyed notice replaces the entry holding the same key, and that entry's index is freed
        // further down.
        int existing = string.IsNullOrEmpty(key) ? -1 : _entries.FindIndex(e => e.Key == key);
        // The cap is the larger of MaxLines and pinned count plus one, e.g. MaxLines 4 with 5
        // pinned gives 6, so a new notice always has a slot.
        int cap = Mathf.Max(MaxLines, _entries.FindAll(e => e.Pinned).Count + 1);
        if (existing < 0 && _entries.Count >= cap)
        {
            int lowest = -1;
            // Picks the unpinned entry with the lowest priority, which relies on the enum's
            // numeric order; on ties the earliest entry wins.
            for (int i = 0; i < _entries.Count; i++)
                if (!_entries[i].Pinned && (lowest < 0 || _entries[i].Priority < _entries[lowest].Priority)) lowest = i;
            // When every entry is pinned, or the weakest one still outranks the newcomer, the
            // newcomer is not shown; Instruction notices wait in the queue, without duplicates.
            if (lowest < 0 || _entries[lowest].Priority > priority)
            {
                if (priority == LyraPriority.Instruction && !_deferredInstructions.Contains((speaker, message, recipient)))
                    _deferredInstructions.Enqueue((speaker, message, recipient));
                return;
            }
            existing = lowest;
        }
        if (existing >= 0)
        {
            _entries[existing].Panel.QueueFree();
            _entries.RemoveAt(existing);
        }

        bool letter = speaker == "LYRA" && !string.IsNullOrEmpty(recipient);
        // A new checkpoint unpins every earlier entry, so only the latest checkpoint stays pinned.
        bool checkpoint = letter && priority == LyraPriority.Instruction;
        if (checkpoint)
            foreach (var e in _entries) e.Pinned = false;

        bool isLyra = speaker == "LYRA";
        // Critical priority gets red whatever the speaker; otherwise LYRA gets cyan and every
        // other speaker orange.
        Color frame = priority == LyraPriority.Critical ? new Color("#FF1E42") : isLyra ? new Color("#00F0FF") : new Color("#FF9E00");
        var panel = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        // The negative separation pulls the header tab down onto the body panel.
        panel.AddThemeConstantOverride("separation", -4);
        var header = new Label { Text = isLyra ? (letter ? $"LYRA  →  {recipient.ToUpperInvariant()}" : "LYRA  //  ORACLE CORE 07") : speaker, ThemeTypeVariation = "HeaderLabel", MouseFilter = MouseFilterEnum.Ignore };
        header.AddThemeColorOverride("font_color", frame);
        header.AddThemeFontSizeOverride("font_size", 15);
        var tab = new MarginContainer { MouseFilter = MouseFilterEnum.Ignore };
        tab.AddThemeConstantOverride("margin_left", 12);
        tab.AddChild(header);
        var inner = new PanelContainer { MouseFilter = MouseFilterEnum.Ignore, ThemeTypeVariation = "CompactPanel" };
        inner.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color(0.035f, 0.055f, 0.085f, 0.96f), BorderColor = new Color(frame, 0.65f), BorderWidthLeft = 2, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1, ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 8, ContentMarginBottom = 8 });
        var row = new HBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        row.AddThemeConstantOverride("separation", 14);
        var speakerImage = new TextureRect
        {
            Name = "SpeakerAvatar",
            Texture = ArtLibrary.Portrait(isLyra ? "lyra" : speaker.ToLowerInvariant()) ?? ArtLibrary.Portrait("lyra"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(46, 46),
            SizeFlagsVertical = SizeFlags.ShrinkCenter,
            MouseFilter = MouseFilterEnum.Ignore,
        };
        var flash = speakerImage.CreateTween();
        // The avatar starts transparent in the frame colour, flashes to white, dips to 30% and
        // settles on white over 0.22 seconds.
        speakerImage.Modulate = new Color(frame, 0f);
        flash.TweenProperty(speakerImage, "modulate", Colors.White, 0.05);
        flash.TweenProperty(speakerImage, "modulate", new Color(frame, 0.3f), 0.05);
        flash.TweenProperty(speakerImage, "modulate", Colors.White, 0.12);
        // Critical text is shown in full at once; all other text starts hidden and is revealed in
        // _Process.
        var label = new Label { Text = message, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsVertical = SizeFlags.ShrinkCenter, VisibleRatio = priority == LyraPriority.Critical ? 1f : 0f, VisibleCharactersBehavior = TextServer.VisibleCharactersBehavior.CharsBeforeShaping, CustomMinimumSize = new Vector2(440, 0) };
        label.AddThemeColorOverride("font_color", new Color("#E8F1F5"));
        label.AddThemeFontSizeOverride("font_size", 18);
        row.AddChild(speakerImage);
        row.AddChild(label);
        if (letter)
        {
            // The recipient portrait is looked up with the name as given, not lower-cased, and is
            // left out when none exists.
            Texture2D target = ArtLibrary.Portrait(recipient);
            if (target is not null)
                row.AddChild(new TextureRect
                {
                    Name = "RecipientAvatar", Texture = target, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                    CustomMinimumSize = new Vector2(46, 46), SizeFlagsVertical = SizeFlags.ShrinkCenter, MouseFilter = MouseFilterEnum.Ignore,
                });
        }
        inner.AddChild(row);
        panel.AddChild(tab);
        panel.AddChild(inner);
        AddChild(panel);
        _entries.Add(new Entry { Panel = panel, Text = label, Speaker = speaker, Recipient = recipient, Priority = priority, Key = key,
            Reveal = priority == LyraPriority.Critical ? 1f : 0f, IsInstruction = checkpoint, Pinned = checkpoint });
        AudioManager.Instance?.Play("lyra_msg", -6.0f, 0.03f, 0.05f);
        AudioManager.Instance?.Play("text_blip", -10.0f, 0.03f, 0.05f);

        // The scroll is deferred so the new panel is inside the tree before it is brought into
        // view; checkpoints skip it.
        if (!checkpoint)
            CallDeferred(MethodName.ShowLatestMessage);

        // The cap is computed again because a checkpoint may have changed the pinned count; the
        // oldest unpinned entries are trimmed first, and index 0 is used when every entry is
        // pinned.
        cap = Mathf.Max(MaxLines, _entries.FindAll(e => e.Pinned).Count + 1);
        while (_entries.Count > cap)
        {
            int unpinned = _entries.FindIndex(e => !e.Pinned);
            if (unpinned < 0) unpinned = 0;
            _entries[unpinned].Panel.QueueFree();
            _entries.RemoveAt(unpinned);
        }
    }

    private void ShowLatestMessage()
    {
        // This does nothing unless the parent is a ScrollContainer and the newest panel is still
        // valid and inside the tree.
        if (GetParent() is not ScrollContainer scroll || _entries.Count == 0 || !IsInstanceValid(_entries[^1].Panel) || !_entries[^1].Panel.IsInsideTree()) return;
        scroll.EnsureControlVisible(_entries[^1].Panel);
    }

    public void PinInstructions()
    {
        // Pins every instruction entry again, including any unpinned earlier by a newer
        // checkpoint.
        foreach (var e in _entries) if (e.IsInstruction) e.Pinned = true;
    }

    public void ClearInstructions()
    {
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            if (!_entries[i].IsInstruction) continue;
            // Removing the child at once takes the panel out of layout this frame instead of
            // waiting for QueueFree.
            RemoveChild(_entries[i].Panel);
            _entries[i].Panel.QueueFree();
            _entries.RemoveAt(i);
        }
    }

    public override void _Process(double delta)
    {
        // Unscaled time keeps reveal and fading moving while the game's time scale is slowed.
        float unscaled = TimeScaleController.UnscaledDelta;
        // Iterating backwards lets RemoveAt run without skipping the next entry.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            var entry = _entries[i];
            entry.Age += unscaled;
            int textLength = Mathf.Max(entry.Text.Text.Length, 1);
            // For example, 55 chars per second on a 110-character message adds 0.5 per second, so
            // the text is fully shown after 2 seconds.
            entry.Reveal = Mathf.Min(1f, entry.Reveal + unscaled * CharsPerSecond / textLength);
            entry.Text.VisibleRatio = entry.Reveal;
            // The minimum height grows while text is revealed so the panel does not jump as new
            // lines appear.
            float requiredHeight = entry.Text.GetLineCount() * entry.Text.GetLineHeight();
            if (entry.Reveal < 1f && entry.Text.CustomMinimumSize.Y < requiredHeight)
                entry.Text.CustomMinimumSize = new Vector2(entry.Text.CustomMinimumSize.X, requiredHeight);
            // For example, a 60-character message lives 8 + 60/30 = 10 seconds, then fades over
            // 0.8 seconds before it is freed.
            float life = LineSeconds + textLength / 30f;
            if (entry.Pinned || entry.Age <= life) continue;
            float alpha = 1f - (entry.Age - life) / 0.8f;
            entry.Panel.Modulate = new Color(1f, 1f, 1f, Mathf.Max(alpha, 0f));
            if (alpha <= 0f)
            {
                entry.Panel.QueueFree();
                _entries.RemoveAt(i);
            }
        }

        int cap = Mathf.Max(MaxLines, _entries.FindAll(e => e.Pinned).Count + 1);
        // At most one queued instruction is retried per frame, and only when there is room or an
        // unpinned entry at Warning priority or lower that it could evict.
        if (_deferredInstructions.Count > 0 && (_entries.Count < cap || _entries.Exists(e => !e.Pinned && e.Priority <= LyraPriority.Warning)))
        {
            var next = _deferredInstructions.Dequeue();
            Push(next.Item1, next.Item2, next.Item3);
        }
    }
}
