/*
 * Four self-test routines for DevAutopilot drive the real game: story mode, a full story review,
 * the mission briefing with its tutorial, and advanced surgery. Each one works through
 * GameManager.Instance and Tree.CurrentScene. It looks nodes up by name, presses buttons by
 * emitting their Pressed signal, sends input actions with Action, and paces itself with Wait and
 * WaitFor. A failed check throws an Exception, which ends the routine, and each passed check
 * writes an "ok:" line through Log. The scene-driven routines depend on the order of steps,
 * because each step expects the scene the step before it opened.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using CortexZero.Data;
using CortexZero.UI;
using CortexZero.World;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    // ---------------------------------------------------------------- Story mode
    private async Task RunStory()
    {
        GameManager gm = GameManager.Instance;
        // A fresh campaign must report act1_m01 as its next story mission before anything else
        // runs, so later steps can rely on starting from M01.
        gm.NewCampaign();
        if (gm.NextStoryMission()?.Id != "act1_m01")
            throw new Exception("a new campaign should start at M01");

        gm.StartMissionById("act1_m01");
        // Navigation readiness is awaited as well as the controller, so the mission is fully
        // loaded before it is ended.
        await WaitFor(() => MissionController.Current != null && MissionController.IsNavigationReady, 20, "M01 loads");

        // --- Finish M01 -> the interlude sets it up and teases M02 ---
        MissionController.Current.EndMission(true, "autotest");
        // The debrief's ContinueButton is looked up once, right after EndMission, and that same
        // node is polled and pressed below.
        Button cont = (Button)Tree.CurrentScene.FindChild("ContinueButton", true, false);
        await WaitFor(() => cont.IsVisibleInTree(), 5, "debrief offers CONTINUE CAMPAIGN");
        cont.EmitSignal(BaseButton.SignalName.Pressed);
        // Both conditions must hold together: the Intro scene is current and PendingOutro is
        // M01's, so an Intro showing some other outro does not pass.
        await WaitFor(() => Tree.CurrentScene?.Name == (StringName)"Intro" && gm.PendingOutro?.Id == "act1_m01", 10, "M01's story interlude plays");
        // The track playing during the first interlude is saved here, because the rotation check
        // later computes the expected track from it.
        string firstStoryTrack = AudioManager.Instance.CurrentTrack;

        // Walk the interlude, then the NEXT OPERATION card must appear
        MissionResource expectedNext = gm.NextStoryMission();
        Control next = (Control)Tree.CurrentScene.FindChild("NextPanel", true, false);
        int presses = 0;
        // Accept is pressed at most 60 times, 0.15 s apart, which gives roughly 9 s. The
        // short-circuit on Visible stops the loop and the counter as soon as the card shows.
        while (!next.Visible && presses++ < 60) { Action("ui_accept"); await Wait(0.15); }
        if (!next.Visible) throw new Exception("interlude never reached the NEXT OPERATION card");
        string card = ((Label)Tree.CurrentScene.FindChild("NextTitle", true, false)).Text;
        // The card title has to begin with the code of the mission NextStoryMission reported
        // before the walk.
        if (!card.StartsWith(expectedNext.Code)) throw new Exception($"after M01 the story should lead to {expectedNext.Code}, got {card}");
        Log($"ok: interlude ({gm.GetMission("act1_m01").StoryOutro.Length} beats) ends on NEXT OPERATION: {card}");

        // --- GEAR UP leads straight to the Sanctuary, whose objective points at M02 ---
        ((Button)Tree.CurrentScene.FindChild("SanctuaryButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
        await WaitFor(() => Tree.CurrentScene?.Name == (StringName)"SanctuaryBase", 10, "GEAR UP opens the Sanctuary");
        // The short wait comes before the banner is read, so its labels have been filled in by
        // then.
        await Wait(0.3);
        Control banner = (Control)Tree.CurrentScene.FindChild("ObjectiveBanner", true, false);
        // Every Label under the banner is joined with spaces, so the match below can span several
        // labels.
        string bannerText = string.Join(" ", banner.FindChildren("*", "Label", true, false)
            .OfType<Label>().Select(l => l.Text));
        // The banner has to be visible and contain the code, a middle dot, and the upper-cased
        // title, all as one run of text.
        if (!banner.Visible || !bannerText.Contains($"{expectedNext.Code} · {expectedNext.Title.ToUpperInvariant()}"))
            throw new Exception($"objective banner should lead to {expectedNext.Code}: {bannerText}");
        Log($"ok: Sanctuary CURRENT OBJECTIVE banner leads to {expectedNext.Code} · {expectedNext.Title}");

        // --- Mission Launch is story-led: next mission highlighted, M01 listed as completed ---
        Tree.CurrentScene.GetNode<Button>("%LaunchButton").EmitSignal(BaseButton.SignalName.Pressed);
        await Wait(0.2);
        // The labels are joined with " | ". The completed-M01 entry must be a single label holding
        // "M01 · THAW", a newline and "✓ COMPLETED", and some label must show a lock that waits on
        // the next mission.
        string launch = string.Join(" | ", Tree.CurrentScene.GetNode<Control>("%PanelContent").FindChildren("*", "Label", true, false)
            .OfType<Label>().Select(l => l.Text));
        if (!launch.Contains("NEXT IN THE STORY") || !launch.Contains("M01 · THAW\n✓ COMPLETED") ||
            !launch.Contains($"LOCKED · complete {expectedNext.Code} first"))
            throw new Exception($"launch terminal not story-led: {launch}");
        Log($"ok: Mission Launch lists {expectedNext.Code} next and M01 completed for replay");

        // --- The banner's DEPLOY launches that same next mission ---
        ((Button)banner.FindChild("DeployNextButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
        // DEPLOY counts only when the running mission's Id equals the one the interlude card
        // announced.
        await WaitFor(() => MissionController.Current?.Mission?.Id == expectedNext.Id, 20, $"banner DEPLOY launches {expectedNext.Code}");

        // --- The main menu offers Continue Campaign at the same place ---
        gm.GoToMainMenu();
        // The pattern check is false while FindChild returns null, so polling continues until the
        // menu's ContinueButton exists.
        await WaitFor(() => Tree.CurrentScene?.FindChild("ContinueButton", true, false) is Button, 10, "main menu");
        await Wait(0.2);
        Button menuContinue = (Button)Tree.CurrentScene.FindChild("ContinueButton", true, false);
        Label summary = (Label)Tree.CurrentScene.FindChild("SaveSummary", true, false);
        // The sibling index of Continue must not be above that of LoadCampaignButton, which keeps
        // Continue first among the two.
        if (menuContinue.Text != "CONTINUE CAMPAIGN" || !summary.Text.Contains(expectedNext.Code)
            || menuContinue.GetIndex() > Tree.CurrentScene.FindChild("LoadCampaignButton", true, false).GetIndex())
            throw new Exception($"main menu should offer Continue Campaign with the next mission in its save summary: {summary.Text}");
        Log("ok: main menu offers Continue Campaign and a separate next-operation summary");

        // --- Walk the whole built campaign and check the authored story reaches its end ---
        gm.State.CompletedMissions.AddRange(gm.Missions.Where(gm.IsMissionPlayable).Select(m => m.Id)
            .Where(id => !gm.IsMissionCompleted(id)));
        // Every playable mission is marked completed first. Last throws if no mission is playable.
        MissionResource lastBuilt = gm.Missions.Where(gm.IsMissionPlayable).OrderBy(m => m.Number).Last();
        // This is null when every mission is playable, and that choice picks the branch below
        // between THE END and the tease.
        MissionResource firstUnbuilt = gm.Missions.Where(m => !gm.IsMissionPlayable(m)).OrderBy(m => m.Number).FirstOrDefault();

        // The last built mission's outro is played directly, without launching that mission.
        gm.PlayOutro(lastBuilt);
        await WaitFor(() => Tree.CurrentScene?.Name == (StringName)"Intro", 10, $"M{lastBuilt.Number:00} interlude plays");

        // The same sting should not replay back-to-back, and the soundtrack should open up
        string[] storyTracks = "tb_the_story_continues,tb_dark_atmosphere_to_synth,tb_mystery_unsolved,tb_dystopian,tb_empty_streets,tb_surveillance,tb_the_nightclub".Split(',');
        // The expected track is the one after the saved track, wrapping at the end. From
        // tb_the_story_continues (index 0) it expects tb_dark_atmosphere_to_synth. From
        // tb_the_nightclub (index 6) it wraps back to index 0. A track not in the list gives
        // IndexOf -1, so index 0 is expected.
        string expectedMusic = storyTracks[(Array.IndexOf(storyTracks, firstStoryTrack) + 1) % storyTracks.Length];
        if (AudioManager.Instance.CurrentTrack != expectedMusic)
            throw new Exception($"story music should rotate {firstStoryTrack} → {expectedMusic}, got {AudioManager.Instance.CurrentTrack}");
        Log($"ok: story music rotates ({firstStoryTrack} → {AudioManager.Instance.CurrentTrack})");
        Action("pause_menu"); await Wait(0.8);
        // The kicker and title labels are read after the pause_menu action and the 0.8 s wait.
        string kicker = ((Label)Tree.CurrentScene.FindChild("NextKicker", true, false)).Text;
        string title = ((Label)Tree.CurrentScene.FindChild("NextTitle", true, false)).Text;
        if (firstUnbuilt == null)
        {
            // With every mission built, the final outro must end on THE END.
            if (kicker != "THE END") throw new Exception($"after M{lastBuilt.Number:00} the campaign should reach THE END, got {kicker} / {title}");
            Log($"ok: M{lastBuilt.Number:00}'s finale ends on THE END · {title}");
        }
        else
        {
            // Otherwise the card must tease the lowest-numbered unbuilt mission, with its number
            // formatted to two digits, such as M07.
            if (kicker != "TO BE CONTINUED" || !title.StartsWith($"M{firstUnbuilt.Number:00}"))
                throw new Exception($"end of slice should tease M{firstUnbuilt.Number:00}, got {kicker} / {title}");
            Log($"ok: end of the slice teases {title}");
        }
    }

    // ------------------------------------------------------- Story review
    // Walks the whole story the way a player would: each debrief leads to its interlude,
    // DEPLOY launches the next mission, and the walk ends on THE END without touching the save.
    private async Task RunStoryReview()
    {
        GameManager gm = GameManager.Instance;
        // A beat's first field must be one of these names. L and N are the only entries exempt
        // from the portrait check below.
        string[] speakers = "L N Vance Kovacs Vesper Cipher Mara Varga Kael Thorne".Split(' ');

        // Content audit: every mission is fully authored before we walk it
        List<MissionResource> ordered = gm.Missions.OrderBy(m => m.Act).ThenBy(m => m.Number).ToList();
        // SortedSet drops repeated art keys and keeps them sorted for the log and the final count.
        var missingArt = new SortedSet<string>();
        foreach (MissionResource m in ordered)
        {
            if (m.StoryOutro.Length == 0 || string.IsNullOrWhiteSpace(m.Recap) || m.Objectives.Length == 0)
                throw new Exception($"{m.Code} is missing story content");
            // More than one newline, which means three or more lines, fails the briefing.
            if (m.Briefing.Split('\n').Length > 2)
                throw new Exception($"{m.Code} briefing is longer than two lines");
            // Splitting with a limit of 4 keeps any later "::" inside the fourth field. A beat
            // with fewer than four fields fails the length check.
            foreach (string[] beat in m.StoryOutro.Select(b => b.Split("::", 4)))
            {
                if (beat.Length != 4 || !speakers.Contains(beat[0]))
                    throw new Exception($"{m.Code}: bad beat {string.Join("::", beat)}");
                // Missing art is collected here instead of thrown, so the walk still runs and the
                // failure comes only at the end.
                if (ArtLibrary.Art(beat[1]) == null) missingArt.Add(beat[1]);
                // Portraits are looked up by the lower-cased speaker name.
                if (beat[0] != "L" && beat[0] != "N" && ArtLibrary.Portrait(beat[0].ToLowerInvariant()) == null)
                    throw new Exception($"{m.Code}: missing portrait {beat[0]}");
            }
            // The dossier frame falls back to the locked art if its picture is missing
            if (ArtLibrary.Dossier(m) == ArtLibrary.Art("dossier_locked"))
                throw new Exception($"{m.Code} has no dossier art");
        }
        Log($"ok: all {ordered.Count} missions have briefings, recaps and interludes");
        if (missingArt.Count > 0) Log($"missing interlude art ({missingArt.Count}): {string.Join(", ", missingArt)}");

        gm.BeginStoryReview("");
        var visited = new List<string>();
        // The walk has a 900 s budget from now, measured in seconds from the engine tick clock.
        double deadline = Time.GetTicksMsec() / 1000.0 + 900;
        while (Time.GetTicksMsec() / 1000.0 < deadline)
        {
            await Wait(0.25);
            Node scene = Tree.CurrentScene;
            // The current scene can be null while a scene change is in progress, so that poll is
            // skipped.
            if (scene == null) continue;

            if (scene.Name == (StringName)"Intro")
            {
                // Accept advances the interlude until its card shows. A THE END kicker ends the
                // walk.
                if (!((Control)scene.FindChild("NextPanel", true, false)).Visible) { Action("ui_accept"); continue; }
                if (((Label)scene.FindChild("NextKicker", true, false)).Text == "THE END") break;
                ((Button)scene.FindChild("DeployButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(1.5);
            }
            else if (scene.Name == (StringName)"MissionBriefingPreview")
            {
                // The preview's mission counts as visited, and BEGIN then has to lead to an Intro
                // scene.
                visited.Add(gm.PreviewMission.Id);
                await Wait(0.5);
                ((Button)scene.FindChild("BeginButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFor(() => Tree.CurrentScene?.Name == (StringName)"Intro", 10, $"{gm.PreviewMission.Code} interlude");
            }
            else if (MissionController.Current is { Mission: not null } mission)
            {
                visited.Add(mission.Mission.Id);
                Control briefing = (Control)scene.FindChild("Briefing", true, false);
                await WaitFor(() => briefing.Visible, 20, $"{mission.Mission.Code} briefing");
                ((Button)scene.FindChild("BeginButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                await Wait(0.5);
                ((Button)scene.FindChild("StoryReviewOverlay", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
                Button cont = (Button)scene.FindChild("ContinueButton", true, false);
                await WaitFor(() => cont.IsVisibleInTree(), 10, $"{mission.Mission.Code} debrief");
                cont.EmitSignal(BaseButton.SignalName.Pressed);
                await WaitFor(() => Tree.CurrentScene?.Name == (StringName)"Intro", 10, $"{mission.Mission.Code} interlude");
            }
        }
        List<string> expected = ordered.Select(m => m.Id).ToList();
        // The visits must match the sorted mission list exactly: any missed, repeated or
        // out-of-order mission fails here, as does a walk that ran out of time.
        if (!visited.SequenceEqual(expected)) throw new Exception("story review visited " + string.Join(",", visited));
        // This fails only when a save exists, 24 missions are completed, and the StoryReview flag
        // is no longer set.
        if (SaveSystem.Instance.HasSave && gm.State.CompletedMissions.Count == 24 && !GameManager.StoryReview)
            throw new Exception("story review should not touch the save");
        Log($"ok: story review walked all {visited.Count} missions in order and reached THE END");
        // Missing art fails the run only after the walk itself has been checked.
        if (missingArt.Count > 0) throw new Exception($"{missingArt.Count} interlude images still missing");
    }

    // ------------------------------------------------------------- Briefing
    private async Task RunBriefing()
    {
        GameManager game = GameManager.Instance;
        // Seen tips are cleared, so the tutorial transmissions fire again in this run.
        game.State.SeenTips.Clear();
        game.StartMissionById("act1_m01");
        await WaitFor(() => MissionController.Current != null, 10, "mission loads");

        var briefing = (Control)Tree.CurrentScene.FindChild("Briefing", true, false);
        // The mission must be waiting on the operation and showing the briefing at once.
        await WaitFor(() => MissionController.Current?.IsOperationWaiting == true && briefing.Visible, 10,
            "mission opens paused on the briefing");
        var objectives = (VBoxContainer)Tree.CurrentScene.FindChild("BriefObjectives", true, false);
        await Wait(0.2);
        // The briefing needs one child row for each objective the controller holds.
        if (objectives.GetChildCount() != MissionController.Current.Objectives.Count)
            throw new Exception("briefing objectives incomplete");
        Log($"ok: briefing lists {objectives.GetChildCount()} objectives");

        ((Button)Tree.CurrentScene.FindChild("BeginButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);
        // This is checked right after the press, with no wait, so BEGIN has to hide the briefing
        // and unpause within the same call.
        if (briefing.Visible || Tree.Paused)
            throw new Exception("BEGIN OPERATION did not resume play");
        Log("ok: BEGIN OPERATION resumes play");

        await Wait(1.0);
        Action("open_briefing");
        // The briefing is pressed away again after this check, so the tutorial waits below run
        // during play.
        await WaitFor(() => briefing.Visible, 5, "[B] reopens the briefing");
        ((Button)Tree.CurrentScene.FindChild("BeginButton", true, false)).EmitSignal(BaseButton.SignalName.Pressed);

        // ------------------------------------------------------------- Tutorial
        var heard = new List<string>();
        // A named local handler lets the finally block unsubscribe exactly this delegate. Only the
        // speaker is recorded.
        void OnHeard(string speaker, string text, string recipient) => heard.Add(speaker);
        EventBus.Instance.LyraTransmission += OnHeard;
        try
        {
            await WaitFor(() => heard.Contains("Lyra"), 15, "Lyra explains the combat stims");
            // The chrono tip is awaited in SeenTips rather than in the heard list, which shows
            // that the tip was remembered.
            await WaitFor(() => game.State.SeenTips.Contains("chrono"), 30, "Lyra explains Chrono-Overclock and its charge background");
        }
        finally { EventBus.Instance.LyraTransmission -= OnHeard; }
        // Both tips must be present afterwards, which shows that the stims explanation was stored
        // too.
        if (!game.State.SeenTips.Contains("stims")) throw new Exception("tutorial tip not remembered");
        Log("ok: Lyra explained the HUD (" + string.Join(", ", game.State.SeenTips) + ")");
    }

    // ------------------------------------------------------------- Advanced surgery
    private void CheckSurgeryProgression()
    {
        GameManager game = GameManager.Instance;
        int originalCredits = game.State.Credits;
        // The spread creates new lists, so clearing or replacing the live ones does not alter the
        // snapshot.
        List<string> originalCompleted = [.. game.State.CompletedMissions];
        List<string> originalUnlocked = [.. game.State.UnlockedMissions];
        Dictionary<string, List<string>> originalCyberware = game.State.Cyberware
            .ToDictionary(pair => pair.Key, pair => pair.Value.ToList());
        try
        {
            // Only grafts above tier 1 are checked. Each one is run through four purchase cases in
            // sequence.
            foreach (var advanced in game.CyberwareCatalog.Values.Where(c => c.Tier > 1))
            {
                // Each normal-play milestone needs both prior-tier surgery and enough credits
                if (game.GetMission(advanced.RequiredMissionId) is null)
                    throw new Exception(advanced.Id + ": advanced graft needs a valid mission milestone");

                game.State.CompletedMissions.Clear();
                // The milestone is only unlocked, not completed, for the first case.
                game.State.UnlockedMissions = [advanced.RequiredMissionId];
                // Single throws unless exactly one graft of the previous tier shares the slot.
                var previous = game.CyberwareCatalog.Values.Single(c =>
                    c.Slot == advanced.Slot && c.Tier == advanced.Tier - 1);
                game.State.Cyberware["Vance"] = [previous.Id];
                game.State.Credits = 100000;
                // The purchase has to fail with credits unchanged and the previous-tier graft
                // still installed.
                if (game.TryInstallCyberware("Vance", advanced, out _) || game.State.Credits != 100000 ||
                    game.GetInstalledInSlot("Vance", advanced.Slot)?.Id != previous.Id)
                    throw new Exception(advanced.Id + ": unlocking a mission must not bypass completing it");

                game.State.CompletedMissions.Add(advanced.RequiredMissionId);
                game.State.Cyberware["Vance"].Clear();
                // The mission is now completed but the previous tier has been removed, so the
                // purchase must still fail.
                if (game.TryInstallCyberware("Vance", advanced, out _))
                    throw new Exception(advanced.Id + ": mission milestone bypassed the preceding tier");

                game.State.Cyberware["Vance"] = [previous.Id];
                // One credit short must fail and leave the balance untouched.
                game.State.Credits = advanced.Cost - 1;
                if (game.TryInstallCyberware("Vance", advanced, out _) || game.State.Credits != advanced.Cost - 1)
                    throw new Exception(advanced.Id + ": insufficient-credit purchase changed state");

                game.State.Credits = advanced.Cost;
                // At exactly the cost, the purchase succeeds, leaves 0 credits, and puts the new
                // graft in the slot.
                if (!game.TryInstallCyberware("Vance", advanced, out _) || game.State.Credits != 0 ||
                    game.GetInstalledInSlot("Vance", advanced.Slot)?.Id != advanced.Id)
                    throw new Exception(advanced.Id + ": eligible graft failed");

                game.State.CompletedMissions.Clear();
                // Completion is cleared before reloading the save, so the checks below cannot lean
                // on the milestone.
                if (!SaveSystem.Instance.Load().Cyberware["Vance"].Contains(advanced.Id))
                    throw new Exception(advanced.Id + ": purchase was not persisted");
                // The installed graft must survive the cleared milestone, and a second purchase of
                // the same graft must fail.
                if (!game.GetInstalledCyberware("Vance").Contains(advanced) ||
                    game.TryInstallCyberware("Vance", advanced, out _))
                    throw new Exception(advanced.Id + ": existing graft was removed or purchased twice");
            }

            // Fitting every graft to all four squad members must cost more than the credits
            // earned over the early campaign
            int squadSurgeryCost = game.CyberwareCatalog.Values.Sum(c => c.Cost) * 4;
            // The early budget is 2000 plus each mission numbered below 12 paying its reward plus
            // 750. For example, two such missions paying 1000 and 1500 give 2000 + 1750 + 2250 =
            // 6000.
            int earlyCampaignCredits = 2000 + game.Missions.Where(m => m.Number < 12)
                .Sum(m => m.CreditsReward + 750);
            // Besides exceeding that budget, the whole catalog's cost times four must equal 136000
            // exactly, which pins the catalog sum at 34000.
            if (squadSurgeryCost <= earlyCampaignCredits || squadSurgeryCost != 136000)
                throw new Exception("surgery economy must preserve squad investment beyond the early campaign");
            Log("ok: every advanced graft enforces mission completion, preceding tier, credits and persistence; squad cost ¢" +
                squadSurgeryCost);
        }
        finally
        {
            // All snapshots are restored even when a check threw. The restored state is saved to
            // overwrite what the purchases persisted.
            game.State.Credits = originalCredits;
            game.State.CompletedMissions = originalCompleted;
            game.State.UnlockedMissions = originalUnlocked;
            game.State.Cyberware = originalCyberware;
            SaveSystem.Instance.Save(game.State);
        }
    }
}
