/*
 * Builds the title screen: it wires and styles the menu buttons, shows a summary of the active
 * save, and hosts one modal layer at a time for the campaign slots, delete confirmation, save
 * errors, credits, settings and privacy policy. Every dialog goes through OpenModal, which closes
 * any open modal, locks the main menu buttons, and returns an empty scrollable box for the caller
 * to fill. CloseModal undoes that lock and restores focus. The fields _modal, _modalPanel and the
 * modal size values are shared with FitLayout, which re-centres the panel whenever the control
 * resizes or a dialog opens.
 */
using System;
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using Godot;

namespace CortexZero.UI;

public partial class MainMenuController : Control
{
    /// <summary>
    /// Default modal size. OpenModal overwrites both values per dialog name, and FitLayout shrinks
    /// them to the window size minus 64 pixels.
    /// </summary>
    private float _modalHeight = 760, _modalWidth = 780;
    private Button _continue, _loadCampaign;
    /// <summary>
    /// Root of the open dialog layer, or null when no dialog is shown; _UnhandledInput and
    /// CloseModal use null to mean closed.
    /// </summary>
    private Control _modal;
    /// <summary>
    /// Centred panel inside _modal that FitLayout resizes; it is null whenever no dialog is open,
    /// so FitLayout then only positions the menu.
    /// </summary>
    private PanelContainer _modalPanel;
    /// <summary>
    /// Control that held focus when the current dialog opened; CloseModal hands focus back to it.
    /// </summary>
    private Control _returnFocus;
    /// <summary>
    /// Controls dialog kept as a permanent child, outside the modal layer, so it can be shown on
    /// top of the settings dialog.
    /// </summary>
    private ControlsDialog _controls;

    public override void _Ready()
    {
        // The value is discarded; only reading the instance property matters here, before the
        // buttons and summary below use the game manager.
        _ = GameManager.Instance;
        _loadCampaign = GetNode<Button>("%LoadCampaignButton");
        _continue = GetNode<Button>("%ContinueButton");
        // With any save present this resumes the active slot, otherwise it starts a new campaign
        // in the first slot without a file.
        _continue.Pressed += () => { if (SaveSystem.Instance.HasAnySave) ResumeCampaign(SaveSystem.Instance.ActiveSlot); else StartNewCampaign(FirstEmptySlot()); };
        _loadCampaign.Pressed += ShowCampaignSlots;
        AudioManager.SetUiImportance(_continue, UiImportance.High);
        AudioManager.SetUiImportance(_loadCampaign, UiImportance.High);
        AudioManager.SetUiImportance(GetNode<Button>("%CreditsButton"), UiImportance.Low);
        GetNode<Button>("%SettingsButton").Pressed += ShowSettings;
        GetNode<Button>("%CreditsButton").Pressed += ShowCredits;
        Button quit = GetNode<Button>("%QuitButton");
        AudioManager.SetUiImportance(quit, UiImportance.High);
        quit.Pressed += () => AudioManager.Instance.QuitGracefully();
        // The quit button is hidden when the OS reports the mobile feature.
        quit.Visible = !OS.HasFeature("mobile");
        // Must run after _continue is assigned, because it rewrites that button's text.
        RefreshCampaignSummary();
        var menuPanel = GetNode<PanelContainer>("%MenuPanel");
        menuPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color(0.025f, 0.045f, 0.065f, 0.88f), BorderColor = new Color(0, 0.94f, 1, 0.25f),
            BorderWidthLeft = 1, ContentMarginLeft = 18, ContentMarginRight = 18,
            ContentMarginTop = 18, ContentMarginBottom = 18
        });
        // Searches recursively with owned set to false, so buttons that belong to the scene are
        // styled as well.
        foreach (var button in menuPanel.FindChildren("*", "Button", true, false).OfType<Button>()) StyleMenuButton(button);
        _controls = new ControlsDialog { Name = "MenuControls" };
        AddChild(_controls);
        // When the controls dialog hides, focus returns to a button named ViewControlsButton
        // inside the open modal, if there is one.
        _controls.VisibilityChanged += () => { if (!_controls.Visible) (_modal?.FindChild("ViewControlsButton", true, false) as Button)?.GrabFocus(); };
        SettingsDialog.ApplyPreferences();
        // FitLayout runs on every resize and once immediately, so the first frame is already laid
        // out.
        Resized += FitLayout;
        FitLayout();
        TimeScaleController.Instance.ResetTime();
        AudioManager.Instance.PlayMusic("tb_dystopian,static_abyss,tb_the_story_continues");
        AudioManager.Instance.SetAmbience("rain_urban");
        // Gives keyboard and gamepad users a starting focus on the primary action.
        _continue.GrabFocus();
        var version = GetNode<Label>("%VersionLabel");
        version.Text = $"v{ProjectSettings.GetSetting("application/config/version")} · CORTEX ZERO";
    }
    /// <summary>
    /// Sets the continue button label and the summary line from the save state. It is called at
    /// startup and again after a slot is deleted. The slot number is shown one-based with two
    /// digits, so ActiveSlot 0 appears as "SLOT 01".
    /// </summary>
    private void RefreshCampaignSummary()
    {
        GameManager gm = GameManager.Instance;
        bool hasSave = SaveSystem.Instance.HasAnySave;
        _continue.Text = hasSave ? "CONTINUE CAMPAIGN" : "NEW CAMPAIGN";
        MissionResource next = gm.NextStoryChapter();
        GetNode<Label>("%SaveSummary").Text = hasSave
            ? $"SLOT {SaveSystem.Instance.ActiveSlot + 1:00} · " + (next == null ? "All available operations completed" : $"{(gm.IsMissionPlayable(next) ? "Next operation" : "Coming next")}: {next.Code} · {next.Title}")
            : "No saved campaigns";
    }

    /// <summary>
    /// Gives menu buttons a transparent resting state, a 3-pixel cyan left bar on hover and press,
    /// and a focus box that draws only that bar.
    /// </summary>
    private static void StyleMenuButton(Button button)
    {
        // Local helper: every state shares the same margins and cyan border colour and differs
        // only in fill and border width.
        static StyleBoxFlat Box(Color color, int border = 0)
        {
            return new StyleBoxFlat
            {
                BgColor = color, BorderColor = new Color("#00F0FF"), BorderWidthLeft = border,
                ContentMarginLeft = 20, ContentMarginRight = 20, ContentMarginTop = 12, ContentMarginBottom = 12
            };
        }
        button.AddThemeStyleboxOverride("normal", Box(new Color(0, 0, 0, 0)));
        button.AddThemeStyleboxOverride("hover", Box(new Color(0, 0.22f, 0.26f, 0.5f), 3));
        button.AddThemeStyleboxOverride("pressed", Box(new Color(0, 0.3f, 0.34f, 0.7f), 3));
        button.AddThemeStyleboxOverride("disabled", Box(new Color(0, 0, 0, 0)));
        button.AddThemeStyleboxOverride("focus", new StyleBoxFlat { DrawCenter = false, BorderWidthLeft = 3, BorderColor = new Color("#00F0FF") });
        button.AddThemeColorOverride("font_color", new Color("#E8F1F5"));
        button.AddThemeColorOverride("font_hover_color", new Color("#00F0FF"));
        button.AddThemeColorOverride("font_focus_color", new Color("#00F0FF"));
        button.AddThemeColorOverride("font_disabled_color", new Color("#546374"));
    }
    /// <summary>
    /// The menu's left inset is 5% of the width clamped to 32–110, so 1280 gives 64, 1920 gives 96
    /// and 3000 is clamped to 110; the menu is always 640 wide. The modal panel is anchored at the
    /// centre, so half-size offsets on each side centre it.
    /// </summary>
    private void FitLayout()
    {
        var menu = GetNode<Control>("Menu");
        menu.OffsetLeft = Mathf.Clamp(Size.X * 0.05f, 32, 110);
        menu.OffsetRight = menu.OffsetLeft + 640;
        if (_modalPanel != null)
        {
            // Example: the slots dialog (980×800) in a 1280×720 window gets min(980, 1216)=980 by
            // min(800, 656)=656, so the offsets are ±490 and ±328.
            float width = Mathf.Min(_modalWidth, Size.X - 64), height = Mathf.Min(_modalHeight, Size.Y - 64);
            _modalPanel.OffsetLeft = -width / 2; _modalPanel.OffsetRight = width / 2;
            _modalPanel.OffsetTop = -height / 2; _modalPanel.OffsetBottom = height / 2;
        }
    }
    /// <summary>
    /// On failure the save system's last error message is shown in a modal and nothing else
    /// happens; on success a transition sound plays and the intro starts.
    /// </summary>
    private void StartNewCampaign(int slot)
    {
        if (!GameManager.Instance.NewCampaign(slot))
        {
            ShowSlotError(SaveSystem.Instance.LastError); return;
        }
        AudioManager.Instance.Play("transition", -3f);
        GameManager.Instance.PlayIntro();
    }

    /// <summary>
    /// Checks slots 0, 1 and 2 in order. FirstOrDefault yields 0 when all three have files, the
    /// same value as when slot 0 is free.
    /// </summary>
    private static int FirstEmptySlot() => Enumerable.Range(0, 3).FirstOrDefault(slot => !SaveSystem.Instance.SlotExists(slot));

    /// <summary>
    /// A failed load leaves the menu in place with an error dialog; only a successful load moves on
    /// to the hub.
    /// </summary>
    private void ResumeCampaign(int slot)
    {
        if (!GameManager.Instance.LoadCampaign(slot))
        {
            ShowSlotError("This campaign could not be loaded. Choose another slot; the save file has been kept.");
            return;
        }
        GameManager.Instance.GoToHub();
    }

    /// <summary>
    /// Opening the error dialog closes whatever modal was open, such as the slot list.
    /// </summary>
    private void ShowSlotError(string message) => OpenModal("CAMPAIGN SAVE", "CampaignSaveError")
        .AddChild(Paragraph(message, 20, "#B8C7D6"));

    /// <summary>
    /// Finds the next mission to advertise for a save. Missions are sorted by act and then number.
    /// It picks the first incomplete mission that is playable; failing that, it picks the first
    /// incomplete mission placed after the furthest completed one.
    /// </summary>
    private string SlotProgress(CampaignState state)
    {
        var gm = GameManager.Instance;
        var ordered = gm.Missions.OrderBy(m=>m.Act).ThenBy(m=>m.Number).ToList();
        var incomplete = ordered.FirstOrDefault(m=>!state.CompletedMissions.Contains(m.Id)&&gm.IsMissionPlayable(m));
        // Order key is Act*100+Number, which sorts like act-then-number while Number stays under
        // 100. Completing Act 1 #3 gives 103, or 0 when nothing is complete.
        int lastOrder = ordered.Where(m=>state.CompletedMissions.Contains(m.Id)).Select(m=>m.Act*100+m.Number).DefaultIfEmpty(0).Max();
        // Fallback example: with lastOrder 103 and no playable mission left, Act 2 #1 (key 201) is
        // chosen. Incomplete missions before 103 are skipped here.
        incomplete ??= ordered.FirstOrDefault(m=>!state.CompletedMissions.Contains(m.Id)&&m.Act*100+m.Number>lastOrder);
        return incomplete == null ? "All available operations completed" :
            $"{(gm.IsMissionPlayable(incomplete) ? "Next" : "Coming next")}: {incomplete.Code} · {incomplete.Title}";
    }

    /// <summary>
    /// Rebuilds the slot list from disk each time it opens. Each of the three cards falls into one
    /// of three cases: a readable save (resume), a file that fails to load (unreadable, delete
    /// only), or no file (start new).
    /// </summary>
    private void ShowCampaignSlots()
    {
        var saves = SaveSystem.Instance; var box = OpenModal("LOAD CAMPAIGN", "CampaignSlots");
        box.AddChild(Paragraph("Resume a saved campaign or choose an empty slot to start a new one. Progress saves automatically to its slot.", 18));
        Button first = null;
        for (int slot = 0; slot < 3; slot++)
        {
            // slotIndex is a per-iteration copy so each button's lambda captures its own slot
            // rather than the loop variable.
            int slotIndex = slot; var state = saves.LoadSlot(slotIndex); bool hasFile = saves.SlotExists(slotIndex);
            // The active slot is marked current only if its save could be read.
            bool current = slotIndex == saves.ActiveSlot && state != null;
            var card = new PanelContainer
            {
                Name = $"CampaignSlot{slotIndex + 1}",
                CustomMinimumSize = new Vector2(0, 140)
            };
            card.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(current ? "#102A35" : "#101C29"),
                BorderColor = new Color(current ? "#00F0FF" : "#344555"),
                BorderWidthLeft = current ? 3 : 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
                CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
                ContentMarginLeft = 20, ContentMarginRight = 20, ContentMarginTop = 16, ContentMarginBottom = 16
            });
            box.AddChild(card);

            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 24);
            card.AddChild(row);
            var meta = new VBoxContainer
            {
                SizeFlagsHorizontal = SizeFlags.ExpandFill
            };
            meta.AddThemeConstantOverride("separation", 5);
            row.AddChild(meta);
            Label slotLabel = Paragraph($"SAVE SLOT {slotIndex + 1:00}{(current ? "  ·  CURRENT" : "")}", 15, current ? "#00F0FF" : "#8FA3B8");
            slotLabel.ThemeTypeVariation = "MonoLabel";
            meta.AddChild(slotLabel);
            // The card title is the campaign name when one is set, otherwise the progress line.
            // When a name is shown, the progress line is added below it instead.
            meta.AddChild(Paragraph(state != null ? (string.IsNullOrEmpty(state.CampaignName) ? SlotProgress(state) : state.CampaignName) : hasFile ? "UNREADABLE SAVE" : "EMPTY SLOT", 23, state != null ? "#E8F1F5" : "#8FA3B8"));
            if (state != null)
            {
                int count = state.CompletedMissions.Count;
                meta.AddChild(Paragraph($"{count} mission{(count == 1 ? "" : "s")} completed  ·  ¢{state.Credits}", 16));
                if (!string.IsNullOrEmpty(state.CampaignName))
                    meta.AddChild(Paragraph(SlotProgress(state), 16));
                // The timestamp line appears only when SavedAtUtc parses, and it is shown in local
                // time.
                if (DateTimeOffset.TryParse(state.SavedAtUtc, out var saved))
                    meta.AddChild(Paragraph($"Saved {saved.ToLocalTime():dd MMM yyyy · HH:mm}", 14, "#8FA3B8"));
            }
            else meta.AddChild(Paragraph(hasFile ? "The file is preserved. Delete it to free this slot for a new campaign." : "Ready for a new campaign", 16));

            string action = state != null ? "RESUME CAMPAIGN"
                : hasFile ? "UNAVAILABLE" : "START CAMPAIGN";
            // The press handler chooses between resume and start based on hasFile; unreadable
            // files never reach it because the button is disabled just below.
            var startButton = ActionButton(action,
                $"{(hasFile ? "ResumeSlot" : "StartSlot")}{slotIndex + 1}",
                () => { if (hasFile) ResumeCampaign(slotIndex); else StartNewCampaign(slotIndex); });
            AudioManager.SetUiImportance(startButton, UiImportance.High);
            startButton.CustomMinimumSize = new Vector2(210, 56);
            startButton.SizeFlagsVertical = SizeFlags.ShrinkCenter;
            startButton.Disabled = hasFile && state == null;
            var slotActions = new VBoxContainer
            {
                Alignment = BoxContainer.AlignmentMode.Center
            };
            slotActions.AddThemeConstantOverride("separation", 8);
            row.AddChild(slotActions);
            slotActions.AddChild(startButton);
            if (hasFile)
            {
                var deleteButton = ActionButton("DELETE CAMPAIGN", $"DeleteSlot{slotIndex + 1}", () => ConfirmDeleteSlot(slotIndex));
                deleteButton.CustomMinimumSize = new Vector2(210, 40);
                deleteButton.AddThemeFontSizeOverride("font_size", 15);
                AudioManager.SetUiImportance(deleteButton, UiImportance.High);
                StyleMenuButton(deleteButton); deleteButton.AddThemeColorOverride("font_color", new Color("#FF8A9B"));
                deleteButton.AddThemeColorOverride("font_hover_color", new Color("#FF8A9B"));
                slotActions.AddChild(deleteButton);
            }

            // Focus goes to the first enabled button, but the current slot's button wins whenever
            // present; it is always enabled, since current requires a readable state.
            if ((!startButton.Disabled && first == null) || current) first = startButton;
        }
        // When every slot is unreadable, no button is enabled and focus stays on the dialog's
        // CLOSE button.
        first?.GrabFocus();
    }

    // Delete affects one slot only. A two-step action prevents destroying the wrong campaign by accident.
    private void ConfirmDeleteSlot(int slot)
    {
        // Cancel reopens the slot list. Confirm deletes the slot, then refreshes the menu summary
        // and reopens the updated list. Focus starts on Cancel, so pressing accept without moving
        // focus never deletes.
        var box = OpenModal("DELETE CAMPAIGN", "DeleteCampaignConfirm");
        box.AddChild(Paragraph($"Delete the campaign in Slot {slot + 1:00}?", 26, "#E8F1F5"));
        box.AddChild(Paragraph("This permanently removes this slot's progress, credits and equipment. Your other campaigns will be kept. This cannot be undone.", 20));
        var row = new HBoxContainer(); row.AddThemeConstantOverride("separation", 16); box.AddChild(row);
        var cancel = ActionButton("CANCEL", "CancelDeleteCampaign", ShowCampaignSlots, UiImportance.Low);
        row.AddChild(cancel);
        var confirm = ActionButton($"DELETE SLOT {slot + 1:00}", "ConfirmDeleteCampaign", () =>
        {
            // On failure the error dialog replaces this one and the summary is left untouched.
            if (!GameManager.Instance.DeleteCampaign(slot)) { ShowSlotError(SaveSystem.Instance.LastError); return; }
            RefreshCampaignSummary(); ShowCampaignSlots();
        });
        AudioManager.SetUiImportance(confirm, UiImportance.High);
        confirm.AddThemeColorOverride("font_color", new Color("#FF8A9B"));
        row.AddChild(confirm);
        cancel.GrabFocus();
    }

    /// <summary>
    /// Any open dialog is closed first, so only one modal exists at a time. Menu buttons lose mouse
    /// input and focusability, which keeps keyboard navigation inside the dialog. The returned box
    /// sits inside a vertical scroller, so long content scrolls rather than growing the panel.
    /// </summary>
    private VBoxContainer OpenModal(string title, string name)
    {
        CloseModal();
        // Captured after CloseModal has restored focus, so a dialog opened from another dialog
        // records the control focused after that restore.
        _returnFocus = GetViewport().GuiGetFocusOwner();
        GetNode<Control>("Menu").MouseFilter = MouseFilterEnum.Ignore;
        foreach (var button in GetNode<Control>("%MenuPanel").FindChildren("*", "Button", true, false).OfType<Button>())
        { button.MouseFilter = MouseFilterEnum.Ignore; button.FocusMode = FocusModeEnum.None; }
        _modal = new Control
        {
            Name = name,
            MouseFilter = MouseFilterEnum.Stop
        };
        AddChild(_modal);
        _modal.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The scrim also stops mouse events, so clicks outside the panel do not reach the menu
        // behind it.
        var scrim = new ColorRect { Color = new Color(0.005f, 0.012f, 0.025f, 0.9f), MouseFilter = MouseFilterEnum.Stop };
        _modal.AddChild(scrim);
        scrim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);

        // Sizes keyed on the dialog name: delete confirmation 780×390, slot list 980×800, all
        // others 780×760.
        _modalHeight = name == "DeleteCampaignConfirm" ? 390 : name == "CampaignSlots" ? 800 : 760;
        _modalWidth = name == "CampaignSlots" ? 980 : 780;
        _modalPanel = new PanelContainer();
        _modalPanel.AddThemeStyleboxOverride("panel", new StyleBoxFlat
        {
            BgColor = new Color("#0B151F"), BorderColor = new Color(0, 0.94f, 1, 0.45f),
            BorderWidthLeft = 1, BorderWidthRight = 1, BorderWidthTop = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 10, CornerRadiusTopRight = 10, CornerRadiusBottomLeft = 10, CornerRadiusBottomRight = 10,
            ContentMarginLeft = 30, ContentMarginRight = 30, ContentMarginTop = 26, ContentMarginBottom = 26
        });
        _modal.AddChild(_modalPanel);
        // The panel is anchored to the centre before FitLayout, which then sets the half-size
        // offsets around that anchor.
        _modalPanel.SetAnchorsPreset(LayoutPreset.Center, false);
        FitLayout();
        var box = new VBoxContainer();
        box.AddThemeConstantOverride("separation", 20); _modalPanel.AddChild(box);
        var header = new HBoxContainer();
        var heading = Paragraph(title, 30, "#E8F1F5"); heading.ThemeTypeVariation = "HeaderLabel"; heading.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(heading);
        header.AddChild(ActionButton("CLOSE", "CloseMenuDialog", CloseModal, UiImportance.Low));
        box.AddChild(header);
        box.AddChild(new HSeparator());
        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        box.AddChild(scroll);
        var content = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 18); scroll.AddChild(content);
        AudioManager.Instance.Play("ui_open", -3f);
        // Child 1 of the header is the CLOSE button, because the heading label was added first.
        header.GetChild<Button>(1).GrabFocus();
        return content;
    }

    /// <summary>
    /// QueueFree deletes the node at the end of the frame, but the fields are cleared now, so
    /// FitLayout and input handling treat the dialog as gone at once.
    /// </summary>
    private void CloseModal()
    {
        if (_modal == null) return;
        _modal.QueueFree();
        _modal = null;
        _modalPanel = null;
        foreach (var button in GetNode<Control>("%MenuPanel").FindChildren("*", "Button", true, false).OfType<Button>())
        { button.MouseFilter = MouseFilterEnum.Stop; button.FocusMode = FocusModeEnum.All; }
        _returnFocus?.GrabFocus();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // The cancel action closes the dialog only while the controls dialog is hidden, so that
        // dialog can handle the cancel itself.
        if (_modal != null && !_controls.Visible && @event.IsActionPressed("ui_cancel"))
        {
            CloseModal();
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// Word-wrapping label with its font size and colour set as overrides; the defaults give the
    /// 20-pixel body style.
    /// </summary>
    private static Label Paragraph(string text, int size = 20, string color = "#B8C7D6")
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", new Color(color));
        return label;
    }
    /// <summary>
    /// Standard 120×48 minimum button whose press runs the given action, tagged with an importance
    /// level for the audio manager.
    /// </summary>
    private static Button ActionButton(string text, string name, System.Action action, UiImportance importance = UiImportance.Normal)
    {
        var button = new Button { Name = name, Text = text, CustomMinimumSize = new Vector2(120, 48) };
        AudioManager.SetUiImportance(button, importance); button.Pressed += action; return button;
    }

    /// <summary>
    /// Each entry adds an orange heading followed by a body paragraph.
    /// </summary>
    private void ShowCredits()
    {
        var box = OpenModal("CREDITS", "CreditsDialog");
        foreach (var entry in new[]
        {
            ("ENGINE", "Godot Engine · https://godotengine.org/license\nGodot and third-party engine licence notices are available at this address."),
            ("MUSIC", "Talon Trueblood · Sci-Fi Music Pack Vol. 1\nTim Beek · Dystopian"),
            ("SOUND", "Ovani Sound · Sound FX Starter Pack Vol. 1\nHove Audio · Sci-Fi UI Sound Effects Pack\nPixabay contributors, including freesound_community, soundshelfstudio, creatorshome, chrysalyn, universfield, edr, estudiocoati, virtual_vibes, daviddumaisaudio, j377r3y, olivia_parker, vittemacop, diff_style, u_2ab2u63z6t and kave_msri"),
            ("INTERFACE & TYPE", "Wenrexa · Hologram Interface 1 & 2\nChakra Petch · Cadson Demak\nShare Tech Mono · Carrois Type Design"),
            ("ARTWORK", "Generated with Google Nano Banana Pro\nCharacter portraits, dossiers and New Meridian artwork")
        })
        { box.AddChild(Paragraph(entry.Item1, 16, "#FF9E00")); box.AddChild(Paragraph(entry.Item2)); }
    }
    private void ShowSettings()
    {
        var box = OpenModal("SETTINGS", "SettingsDialog");
        SettingsDialog.Populate(box, () =>
        {
            // Moving the controls dialog to the last child draws it above the modal layer, which
            // was added later.
            MoveChild(_controls, GetChildCount() - 1);
            _controls.Open();
        });
        box.AddChild(ActionButton("PRIVACY POLICY", "PrivacyPolicyButton", ShowPrivacyPolicy, UiImportance.Low));
    }

    private void ShowPrivacyPolicy()
    {
        // The policy text is read from the packaged resource file and shown as one wrapping
        // paragraph.
        OpenModal("PRIVACY POLICY", "PrivacyPolicyDialog")
            .AddChild(Paragraph(FileAccess.GetFileAsString("res://resources/legal/privacy-policy.txt"), 18));
    }
}
