/*
 * Scripted autopilot runs for the PaperGhosts mission drive the squad with orders and simulated
 * clicks, wait on mission and director state, and throw an Exception the moment an observed state
 * differs from what the scenario expects, so a throw is how a run reports failure. RunM06 plays
 * the quiet swap to extraction and branches on the Scenario string; the Recovery, Failure,
 * Handover and Suspicion runs cover blown tails, lost couriers and exposure. The shared step
 * helpers are chained in a fixed order: prepare a vendor, observe, move Vesper, forge, tail.
 * Forge06 is usually started without being awaited so it overlaps the tail. The Population, Layout
 * and Tour06 runs check crowd spread, HUD fit and screenshots instead of mission flow.
 */
using CortexZero.Squad;
using CortexZero.Input;
using CortexZero.AI;
using CortexZero.UI;
using CortexZero.World;
using Godot;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CortexZero.Core;

public partial class DevAutopilot : Node
{
    async Task RunM06()
    {
        // Each mission run resets this static flag before touching the director, so a value left
        // by an earlier run does not carry over.
        EnforcerAgent.GhostMode = false;
        var ghosts=Find<PaperGhostsDirector>("PaperGhosts");
        // Every living agent has to start in the concealed stance (LowProfileConcealed) with a
        // weapon equipped; one agent failing this fails the whole run.
        if(Squad.LivingAgents.Any(a=>a.CurrentStance!=AgentStance.LowProfileConcealed||a.EquippedWeapon==null))throw new Exception("M06 must deploy all four agents with concealable mission loadouts");
        // Extraction must stay disarmed and the case unswappable until the case swap; these checks
        // pin the starting state before any order is issued.
        if(MissionController.Current.Extraction.IsArmed)throw new Exception("extraction armed before case swap");
        if(ghosts.CanSwap)throw new Exception("case can be swapped before identification");
        await Capture06("arrival",null);
        bool noodleVariant=Scenario=="m06noodles";
        if(!Find<HackableTerminal>("CaseForger").IsLocked)throw new Exception("forger must require live surveillance");
        // The plain "m06" scenario drives the mission through the input router as a player would,
        // while every other scenario calls the step helpers directly.
        if(Scenario=="m06")
        {
            await Observe06(ghosts);
            await WaitFor(()=>Done("tail")&&ghosts.WaitingAtTea,40,"one click follows and captures the signature");
            Agent("Vance").IssueMoveOrder(new Vector3(-49,0,32),false);
            // After parking Vance at (-49,0,32), the run idles for 45 so it can check that waiting
            // after the signature neither ends the mission nor loses the courier.
            await Wait(45);
            if(MissionController.Current.IsFinished||ghosts.Fleeing||!ghosts.WaitingAtTea||ghosts.LostContact>0)
                throw new Exception("preparation must wait safely after the signature is captured");
            var router=(UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router");
            Squad.Select(Agent("Vesper"),false);
            // Emitting EntityTargeted with Vesper selected stands in for one click on the forger,
            // so routing to it comes from the router rather than from an explicit interact order.
            router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted,Find<HackableTerminal>("CaseForger"));
            await WaitFor(()=>Done("forge"),45,"single click reaches the forger without route waypoints");
            await Wait(30);
            // Forging by itself must leave the courier waiting and the swap closed; only preparing
            // the vendor on the next step may open it.
            if(!ghosts.WaitingAtTea||ghosts.CanSwap)throw new Exception("forging alone must not start the swap deadline");
            Squad.Select(Agent("Cipher"),false);
            router.EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted,Find<PaperGhostsContact>("TeaVendor"));
            await WaitFor(()=>ghosts.CanSwap,45,"single click prepares the tea vendor after forging");
            // StopRemaining must still read at least 55 right after the swap opens, giving the
            // player close to a minute.
            if(ghosts.StopRemaining<55)throw new Exception("player must receive a full minute to approach and swap");
            Log("ok: sequential beginner route tolerates 75s preparation with no observer");
        }
        else
        {
            await Prepare06(noodleVariant?"NoodleVendor":"TeaVendor");
            await Observe06(ghosts);
            await Move06(Agent("Vesper"),new Vector3(0,0,15));
            // Forge06 is kept as a task rather than awaited, so Vesper waits for the tail
            // objective and forges while Tail06 runs; the decoy task likewise overlaps the tail
            // and is awaited afterwards.
            var forging=Forge06();
            var decoy=Scenario=="m06decoy"?Interact(Agent("Kovacs"),"ArcadeScreens","decoy"):null;
            // The noodle variant passes 2 to Tail06 and every other variant passes 0.
            await Tail06(ghosts,noodleVariant?2:0);
            if(decoy!=null)await decoy;
            await forging;
        }
        // The interior screenshot is only taken when a real display exists; Vance is selected
        // again afterwards because the swap below assumes he is the selected handler.
        if(DisplayServer.GetName()!="headless"){Squad.Select(Agent("Vesper"),false);await Capture06("tea-interior",new Vector3(-11,0,3));Squad.Select(Agent("Vance"),false);}
        await Capture06("swap",ghosts.Courier.GlobalPosition);
        var handler=Agent("Vance");
        // In "m06" the whole squad is selected and the courier is targeted through the router; in
        // other scenarios Vance alone gets a direct interact order.
        if(Scenario=="m06"){
            Squad.SelectAll();
            ((UnifiedInputRouter)Tree.GetFirstNodeInGroup("input_router")).EmitSignal(UnifiedInputRouter.SignalName.EntityTargeted,ghosts.Courier);
        }else handler.IssueInteractOrder(ghosts.Courier);
        await WaitFor(()=>ghosts.CaseSecured,35,"case swapped from behind during vendor distraction");
        // A successful swap must also leave the squad unmade and concealed, and it must arm
        // extraction, before Extract runs.
        if(ghosts.WasMade||!ghosts.KeptConcealed)throw new Exception("quiet route should finish unseen and concealed");
        if(!MissionController.Current.Extraction.IsArmed)throw new Exception("case swap did not arm extraction");
        if(Scenario=="m06")Squad.SelectAll();
        await Extract();
        if(!Done("quiet"))throw new Exception("quiet objective should be awarded at extraction");
    }

    async Task Forge06()
    {
        // The forger needs the clearance signature that the live tail supplies, so this waits on
        // the tail objective before the interact order.
        await WaitFor(()=>Done("tail"),40,"live tail supplies clearance signature");
        await Interact(Agent("Vesper"),"CaseForger","forge");
    }

    async Task RunM06Recovery()
    {
        EnforcerAgent.GhostMode = false;
        var ghosts=Find<PaperGhostsDirector>("PaperGhosts");
        await Prepare06("TeaVendor");
        await Move06(Agent("Kovacs"),new Vector3(3,0,-21));
        await Observe06(ghosts);
        await Move06(Agent("Vesper"),new Vector3(0,0,15));
        var forging=Forge06();
        await Tail06(ghosts,0);
        await forging;
        var vance=Agent("Vance");
        // Drawing Vance's weapon is the trigger that blows the tail; the run expects the courier
        // to be fleeing soon after.
        vance.SetStance(AgentStance.CombatDrawn);
        await WaitFor(()=>ghosts.Fleeing,10,"visible drawn weapon blows the tail");
        var guide=Find<LyraMissionGuide>("LyraMissionGuide");
        await WaitFor(()=>guide.CurrentOrders.Count>0&&guide.CurrentOrders[0].ObjectiveId=="recover_jam",5,"Lyra directs Kovacs to the emergency jammer");
        // Vance goes back to concealed before the recovery orders, and the guide's first order is
        // checked at each stage: first recover_jam, then recover_swap.
        vance.SetStance(AgentStance.LowProfileConcealed);
        Agent("Kovacs").IssueInteractOrder(Find<HackableTerminal>("SpinnerJammer"));
        vance.IssueMoveOrder(new Vector3(-22,0,-18));
        await WaitFor(()=>Find<HackableTerminal>("SpinnerJammer").IsUsed,45,"Kovacs jams courier's escape vehicle");
        // Using the jammer has to reopen CanSwap; without it the interact order on the courier
        // below could not secure the case.
        if(!ghosts.CanSwap)throw new Exception("jam should open a recovery window");
        await WaitFor(()=>guide.CurrentOrders.Count>0&&guide.CurrentOrders[0].ObjectiveId=="recover_swap",5,"Lyra redirects Vance to the recovery swap");
        vance.IssueInteractOrder(ghosts.Courier);
        await WaitFor(()=>ghosts.CaseSecured,30,"intercept recovers the clearance");
        // Recovering the case after being made still succeeds, but the quiet objective must not be
        // awarded.
        if(Done("quiet"))throw new Exception("being made must forfeit the quiet bonus");
        await Extract();
    }

    async Task RunM06Failure()
    {
        EnforcerAgent.GhostMode = false;
        var ghosts=Find<PaperGhostsDirector>("PaperGhosts");
        await Observe06(ghosts);
        if(Scenario=="m06escape"){Agent("Vance").SetStance(AgentStance.CombatDrawn);await WaitFor(()=>ghosts.Fleeing,10,"weapon sighting triggers escape");}
        else{int i=0;foreach(var a in Squad.LivingAgents)a.IssueMoveOrder(new Vector3(-49+i++*1.5f,0,32));}
        await WaitFor(()=>MissionController.Current.IsFinished,60,"unrecovered courier ends the mission");
        // The failure reason must contain "escaped" for m06escape and "Lost the courier"
        // otherwise; any other reason, or a success, fails the run.
        var result=MissionController.Current.Result;if(result.Success||!result.Reason.Contains(Scenario=="m06escape"?"escaped":"Lost the courier"))throw new Exception("wrong failure: "+result.Reason);
        if(Done("swap")||MissionController.Current.Extraction.IsArmed)throw new Exception("failure must not grant clearance or extraction");
    }

    async Task RunM06Handover()
    {
        // The courier route runs to the buyer without a swap; the mission must fail.
        EnforcerAgent.GhostMode = false;
        var ghosts=Find<PaperGhostsDirector>("PaperGhosts");
        await Prepare06("TeaVendor");
        await Observe06(ghosts);
        await Move06(Agent("Vesper"),new Vector3(0,0,15));
        await Forge06();
        // Ticks are in milliseconds, so dividing by 1000 gives seconds and the deadline is 180
        // seconds from now; if the mission has not finished by then, the run fails.
        double deadline=Time.GetTicksMsec()/1000.0+180;
        while(!MissionController.Current.IsFinished)
        {
            if(ghosts.Fleeing)throw new Exception("distant observer should not blow the tail");
            if(Time.GetTicksMsec()/1000.0>deadline)throw new Exception("handover deadline never fired");
            // Keep Vance on the tail until the mission ends.
            Agent("Vance").IssueMoveOrder(TailPosition06(ghosts));
            await Wait(0.5);
        }
        var result=MissionController.Current.Result;
        // The mission must end as a failure whose reason contains "buyer took".
        if(result.Success||!result.Reason.Contains("buyer took"))throw new Exception("missed handover must fail: "+result.Reason);
        Log("ok: complete courier route reaches buyer and fails without a swap");
    }

    async Task RunM06Suspicion()
    {
        // Crowding the courier exposes the squad even while weapons stay concealed.
        EnforcerAgent.GhostMode = false;
        var ghosts=Find<PaperGhostsDirector>("PaperGhosts");
        // Kovacs, Vesper and Cipher stand 2 apart at z = 20 (x = -24, -22, -20), crowding the
        // courier's path before observation begins.
        await Move06(Agent("Kovacs"),new Vector3(-24,0,20),0.8f);
        await Move06(Agent("Vesper"),new Vector3(-22,0,20),0.8f);
        await Move06(Agent("Cipher"),new Vector3(-20,0,20),0.8f);
        await Observe06(ghosts);
        await WaitFor(()=>ghosts.Fleeing,20,"crowding/visible faces expose a concealed squad");
        // The courier must flee and the squad must be made, yet KeptConcealed must stay true and
        // quiet must not be awarded.
        if(!ghosts.WasMade||!ghosts.KeptConcealed||Done("quiet"))throw new Exception("suspicion must distinguish exposure from weapon use");
    }

    async Task RunM06Population()
    {
        // The district keeps all its pedestrians spread out instead of
        // collapsing into a cluster near the origin.
        for(int i=0;i<5;i++)
        {
            // The crowd is sampled five times, with a wait of 15 between samples; the logged t
            // values are 0, 15, 30, 45 and 60.
            var crowd=Tree.GetNodesInGroup("civilians").OfType<CivilianCrowdAgent>().ToArray();
            Log($"population t={i*15}: count={crowd.Length} origin10m={crowd.Count(c=>c.GlobalPosition.Length()<10f)} occupied10mCells={crowd.Select(c=>((int)Mathf.Floor(c.GlobalPosition.X/10),(int)Mathf.Floor(c.GlobalPosition.Z/10))).Distinct().Count()}");
            // Positions are bucketed into 10-unit grid cells with floor, so (-3, 0, 27) falls in
            // cell (-1, 2); distinct cells count how widely the crowd is spread.
            int occupiedCells=crowd.Select(c=>((int)Mathf.Floor(c.GlobalPosition.X/10),(int)Mathf.Floor(c.GlobalPosition.Z/10))).Distinct().Count();
            // Each sample needs exactly 45 pedestrians, at least 14 occupied cells, and at most 12
            // pedestrians within 10 units of the origin.
            if(crowd.Length!=45||occupiedCells<14||crowd.Count(c=>c.GlobalPosition.Length()<10f)>12)
                throw new Exception("pedestrians have clustered rather than populating the district");
            await Wait(15);
        }
    }

    async Task RunM06Layout()
    {
        // At 1920x1080 and 1440x1080 the squad cards, radar, action panel,
        // briefing and resume button stay on screen without overlapping.
        Tree.Root.ContentScaleMode = Window.ContentScaleModeEnum.Viewport;
        // Viewport scaling with the aspect ignored makes the screen stretch to each
        // ContentScaleSize, so both 1920x1080 and 1440x1080 are checked at their exact size.
        Tree.Root.ContentScaleAspect = Window.ContentScaleAspectEnum.Ignore;
        var hud=Tree.CurrentScene.FindChild("LyraTacticalHud",true,false);
        foreach(var size in new[] { new Vector2I(1920,1080),new Vector2I(1440,1080) })
        {
            Tree.Root.ContentScaleSize=size;await Wait(.4);
            var screen=GetViewport().GetVisibleRect();
            var squad=hud.GetNode<Control>("SafeArea/PortraitRow");
            var action=hud.GetNode<Control>("SafeArea/ActionColumn");
            if(!screen.Encloses(squad.GetGlobalRect())||!screen.Encloses(action.GetGlobalRect())||squad.GetGlobalRect().Intersects(action.GetGlobalRect()))
                throw new Exception($"squad/action panels clip or overlap at {size}");
            var radar=Find<Control>("TacticalRadar");var panel=hud.GetNode<Control>("SafeArea/ActionColumn/ActionPanel");
            // The radar has to be on screen, and its bottom edge (End.Y) may not pass the top of
            // the action panel.
            if(!screen.Encloses(radar.GetGlobalRect())||radar.GetGlobalRect().End.Y>panel.GlobalPosition.Y)
                throw new Exception($"radar does not fit above the action card at {size}");
            hud.GetNode<Button>("%BriefButton").EmitSignal(BaseButton.SignalName.Pressed);await Wait(.5);
            var brief=hud.GetNode<Control>("Briefing/Panel");
            if(!screen.Encloses(brief.GetGlobalRect())||!screen.Encloses(hud.GetNode<Control>("%BeginButton").GetGlobalRect()))
                throw new Exception($"briefing or resume button extends off-screen at {size}");
            // Pressing the begin button closes the briefing so the next size starts from the plain
            // HUD.
            hud.GetNode<Button>("%BeginButton").EmitSignal(BaseButton.SignalName.Pressed);await Wait(.1);
            Log($"ok: {size.X}x{size.Y} squad cards, radar, actions and briefing fit without overlap");
        }
    }

    async Task RunTour06()
    {
        // Visual verification only: captures overview, market, 1440x1080 and
        // briefing screenshots.
        Tree.Root.ContentScaleMode=Window.ContentScaleModeEnum.Viewport;
        Tree.Root.ContentScaleAspect=Window.ContentScaleAspectEnum.Ignore;
        Tree.Root.ContentScaleSize=new Vector2I(1920,1080);
        await Capture06("arrival",null);
        var rig=(CortexZero.Camera.TacticalCameraRig)Tree.GetFirstNodeInGroup("camera_rig");
        // Each SnapTo and Zoom is followed by a wait so the camera settles before the viewport
        // image is saved.
        rig.SnapTo(new Vector3(0,0,1));rig.Zoom(1.2f);await Wait(3);
        GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m06-overview.png");
        rig.SnapTo(new Vector3(-22,0,-7));rig.Zoom(-.5f);await Wait(2);
        GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m06-market.png");
        Tree.Root.ContentScaleSize=new Vector2I(1440,1080);await Wait(1);
        GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m06-tablet.png");
        // The briefing is opened through the open_briefing action, not by pressing the HUD button
        // as the layout run does.
        Action("open_briefing");await Wait(2);
        GetViewport().GetTexture().GetImage().SavePng("/tmp/cortex-m06-briefing.png");
    }
}
