using System.Collections.Generic;
using System.Linq;
using CortexZero.Core;
using CortexZero.Data;
using CortexZero.Squad;
using CortexZero.World;
using Godot;

namespace CortexZero.UI;

/// <summary>
/// LYRA HINTS: in-order callouts voiced through <see cref="EventBus.Lyra"/> that light up
/// the real HUD panel the player has to touch (stims, STIM meter, OVERCLOCK, FORCE...),
/// each shown once per profile (SeenTips).
/// </summary>
public partial class LyraTutorial : Node
{
	private sealed record Tip(string Id, string Text,
		System.Func<IEnumerable<Control>> Targets);

	private const float Spacing = 7.5f;

	private readonly Queue<Tip> _intro = new();
	private float _cooldown      = 3.5f;
	private bool  _overclockUsed;
	private bool  _bandwidthIntroQueued;
	private bool  _abilityIntrosQueued;

	/// <summary>The hosting mission's HUD, for the tips' targets and the ability button.</summary>
	public LyraHudController Hud { get; init; }

	public override void _Ready()
	{
		ProcessMode = ProcessModeEnum.Pausable;
		Queue("stims", "Each card has three combat stims [5 · 6 · 7]. FOCUS speeds hacking, AIM steadies the shot, RUSH makes them fast and hard to kill.",
			() => Hud.PortraitWidgets.Select(w => w.StimArea));
		Queue("stim_meter", "A stim lasts twelve seconds and burns 40 of that Enforcer's STIM meter. The meter refills while they're clean - spend it when it counts.",
			() => Hud.PortraitWidgets.Select(w => w.StimMeterArea));
		Queue("overclock", "CHRONO-OVERCLOCK [SPACE] lets me slow time to 15% so you can plan. The button background is my charge: it drains while on, refills when off.",
			() => new Control[] { Hud.ChronoButton });
		Queue("force", "FORCE [CTRL] makes clicks shoot - no sneaking up, no persuading. Careful, it'll fire on civilians too.",
			() => new Control[] { Hud.ForceFireButton });
	}

	private static List<string> Seen => GameManager.Instance.State.SeenTips;

	private void Queue(string id, string text, System.Func<IEnumerable<Control>> targets)
		=> _intro.Enqueue(new Tip(id, text, targets));

	/// <summary>One sentence per signature, shown the first time that callsign is in the squad.</summary>
	public static string AbilityIntro(EnforcerAgent agent) => agent.Signature switch
	{
		SignatureAbility.ReadTheRoom =>
			"Vance's signature is READ THE ROOM [C]: for eight seconds every guard within thirty metres shows through walls - sight lines and patrol routes. Read first, then move.",
		SignatureAbility.BreachCharge =>
			"Kovacs carries BREACH CHARGES [C]: it blows weak walls and stuns everyone in the blast for four seconds - armour too. Grab the heavies while they reel. It's loud.",
		SignatureAbility.ThermoCamo =>
			"Vesper's THERMO-OPTIC CAMO [C] hides her for eight seconds. Her rail rifle has a SCOPE [V]: lead the sway, put the reticle on a head - one shot drops a trooper.",
		SignatureAbility.NeuralTriage =>
			"Cipher's NEURAL TRIAGE [C] pulses through everyone within eight metres: downed Enforcers are back up at once, the rest are patched up and re-plated.",
		_ => "",
	};

	private Tip AbilityTip(EnforcerAgent agent) => new(
		"ability_" + agent.Callsign.ToLowerInvariant(), AbilityIntro(agent),
		() => Hud.PortraitWidgets.Where(w => w.Agent == agent)
			.Select(w => (Control)w)
			.Append(Hud.AbilityButton)
			.Concat(agent.Loadout.Any(w => w.HasScope)
				? (Control[])[Hud.ScopeButton] : []));

	/// <summary>Puts each Enforcer's signature tip, in roster order, ahead of the queued
	/// tips; Enforcers who join later get theirs three seconds after joining.</summary>
	private void QueueAbilityIntros(SquadManager squad)
	{
		_abilityIntrosQueued = true;
		// Rebuilds the queue so ability tips come first: with stims and stim_meter already queued,
		// the order becomes each signature tip in roster order, then stims, stim_meter, overclock,
		// force.
		var pending = _intro.ToList();
		_intro.Clear();
		foreach (var a in squad.Agents.Where(a => a.Signature != SignatureAbility.None))
			_intro.Enqueue(AbilityTip(a));
		foreach (var t in pending) _intro.Enqueue(t);
		// Runs once per tutorial because _abilityIntrosQueued is set first; a later joiner skips
		// the queue and speaks after three unscaled seconds, even while paused.
		squad.AgentAdded += joined =>
		{
			if (joined != null && joined.Signature != SignatureAbility.None)
			{
				var a = joined;
				GetTree().CreateTimer(3.0, processAlways: true,
					processInPhysics: false, ignoreTimeScale: true)
					.Timeout += () => { if (IsInsideTree()) Say(AbilityTip(a)); };
			}
		};
	}

	public override void _Process(double delta)
	{
		var mission = MissionController.Current;
		if (mission == null || mission.IsFinished) return;

		// Waits until the squad has at least one agent, so the roster-ordered ability tips aren't
		// skipped on an empty squad.
		if (!_abilityIntrosQueued && mission.Squad is { Agents.Count: > 0 } squad)
			QueueAbilityIntros(squad);

		// Unscaled: read time mustn't stretch under the overclock.
		_cooldown -= TimeScaleController.UnscaledDelta;

		// Bandwidth [indicator beside a carrier's weapon] - once it exists (the first
		// agent equips).
		if (!_bandwidthIntroQueued && Hud.ControlIndicators.Any())
		{
			_bandwidthIntroQueued = true;
			Queue("bandwidth",
				"CONTROL beside the carrier's weapon shows Persuadertron bandwidth used and total capacity. A FOCUS stim doubles capacity.",
				() => Hud.ControlIndicators);
		}

		// Topical line: whoever just ran dry probably doesn't know what the bar means yet.
		if (mission.Squad?.Agents.FirstOrDefault(a => a.IsAlive
			&& !a.Ipa.ActiveStim.HasValue && !a.Ipa.CanAfford) is { } spent)
		{
			Say(new Tip("stim_low",
				$"{spent.Callsign} is out of stims for now. The meter refills while they're clean.",
				() => Hud.PortraitWidgets.Where(w => w.Agent == spent)
					.Select(w => w.StimMeterArea)));
		}

		// Once the overclock has been used and its charge is down to half, say it recharges.
		if (TimeScaleController.Instance.IsSlowMoActive) _overclockUsed = true;
		// Checked every frame, but Say drops the tip once its Id is in Seen, so it plays at most
		// once per profile.
		if (_overclockUsed && TimeScaleController.Instance.Charge <= 0.50f)
			Say(new Tip("overclock_empty",
				"Overclock's drained. It recharges while time runs normally.",
				() => new Control[] { Hud.ChronoButton }));

		// Skip tips already seen; show the next only once the cooldown has run out and
		// the alarm is still low - one tip at a time.
		while (_intro.Count > 0 && Seen.Contains(_intro.Peek().Id)) _intro.Dequeue();
		// A red alarm holds queued tips back without dropping them.
		if (_cooldown <= 0f && _intro.Count > 0 && mission.AlarmLevel < MissionController.AlarmState.Red)
			Say(_intro.Dequeue());
	}

	private void Say(Tip tip)
	{
		// Dedup happens here as well as in the queue scan, because topical tips like stim_low and
		// overclock_empty bypass the queue and are attempted every frame; without it they would
		// repeat and reset the cooldown every frame.
		if (Seen.Contains(tip.Id)) return;
		Seen.Add(tip.Id);
		// Saves on every new tip so a crash or quit right after a hint still marks it seen.
		SaveSystem.Instance.Save(GameManager.Instance.State);
		EventBus.Lyra(tip.Text);
		foreach (var t in tip.Targets()) Flash(t);
		// Each spoken tip restarts the 7.5-second gap before the next queued tip; the first waits
		// 3.5 seconds.
		_cooldown = Spacing;
	}

	/// <summary>Blinks the panel so the eye lands on it even if the player is looking down
	/// the street. Modulate, not a child node.</summary>
	private static void Flash(Control target)
	{
		if (!GodotObject.IsInstanceValid(target)) return;
		var tween = target.CreateTween();
		// Four pulses of 0.3 seconds up and 0.3 down give a 2.4-second blink that settles back to
		// white.
		for (int i = 0; i < 4; i++)
		{
			// Channel values above 1 overbright the panel toward cyan instead of tinting it
			// darker.
			tween.TweenProperty(target, "modulate", new Color(0.6f, 1.9f, 2.1f), 0.30);
			tween.TweenProperty(target, "modulate", Colors.White,                0.30);
		}
	}
}
