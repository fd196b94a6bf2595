/*
 * Runs a timed "silence" event for a Unity game: the host schedules blackouts, clients learn the
 * schedule through named network messages, and each machine darkens the interior and watches its
 * own player for movement, jumps and voice while the event is lethal. Update handles network
 * attach and detach, host-side scheduling, client sync polling and pending deaths. LateUpdate runs
 * after every Update of the frame, reapplies the blackout and samples the local player. A
 * violation schedules a delayed death through PendingDeath, and ProcessDeath later carries it out
 * with one KillPlayer call. Per-activation flags live in fields that RestoreEffects and Detach
 * reset.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Silence;

[BepInPlugin("local.silence", "Silence", "0.3.4")]
public sealed class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// The state message goes from host to clients and the request message from client to host;
    /// every peer must use the same names or the messages are never handled.
    /// </summary>
    private const string StateMessage = "Silence.v032.state";
    private const string RequestMessage = "Silence.v032.sync";
    /// <summary>
    /// Not readonly because Detach replaces it with a fresh timeline.
    /// </summary>
    private EventTimeline timeline = new();
    private readonly Blackout blackout = new();
    private readonly VoiceMonitor voice = new();
    private readonly System.Random random = new();
    private readonly ReactionWindow reaction = new();
    private readonly PendingDeath pendingDeath = new();
    /// <summary>
    /// Reflection handle for the player's isJumping field; LateUpdate reads it with `?.`, so a
    /// missing field counts as not jumping.
    /// </summary>
    private static readonly FieldInfo JumpingField = AccessTools.Field(typeof(PlayerControllerB), "isJumping");
    /// <summary>
    /// Revision whose start sounds have already played, so each event sounds at most once even if
    /// the effects drop and come back. -1 means none has played.
    /// </summary>
    private int soundedRevision = -1;
    internal static Plugin? Instance;
    internal Settings Options = null!;
    private Harmony? harmony;
    private NetworkManager? network;
    private CustomMessagingManager? messaging;
    private ShhAudio? audio;
    private PowerOffAudio? powerAudio;
    /// <summary>
    /// killed stops a second death being scheduled in one activation; sampled, sampledPlayer and
    /// previousPosition say whether a valid last-frame position exists; wasRound catches the edge
    /// where a round starts or stops.
    /// </summary>
    private bool effectActive, killed, detectionMovement, detectionVoice, sampled, wasRound;
    private float voiceThreshold, nextLog, nextSync;
    private double nextCheck;
    private bool detectionArmed, blackoutAcknowledged, blackoutWarning;
    private PlayerControllerB? pendingPlayer;
    private string? pendingReason;
    private Vector3 previousPosition;
    private PlayerControllerB? sampledPlayer;
    private PlayerControllerB? deathRequestedFor;
    /// <summary>
    /// Lethal only when the event is active and applied locally, the blackout is confirmed and
    /// acknowledged, and the reaction window reports lethal.
    /// </summary>
    private bool Lethal => Active && effectActive && blackout.Ready &&
        blackoutAcknowledged && reaction.Lethal(Now, timeline.End);

    private void Awake()
    {
        Instance = this;
        Options = new Settings(Config);
        audio = new ShhAudio(this);
        StartCoroutine(audio.Load());
        powerAudio = new PowerOffAudio(this);
        StartCoroutine(powerAudio.LoadCustom());
        harmony = new Harmony("local.silence");
        harmony.PatchAll(typeof(Plugin).Assembly);
        Log("Silence 0.3.4 development build loaded. Debug keys disabled by default.");
    }

    internal void Log(string message) => Logger.LogInfo(message);
    internal void Warn(string message) => Logger.LogWarning(message);
    /// <summary>
    /// Server time, so host and clients compare against the same timeline values; 0 while no
    /// network is attached.
    /// </summary>
    private double Now => network == null ? 0 : network.ServerTime.Time;
    private PlayerControllerB? Local => GameNetworkManager.Instance == null ? null : GameNetworkManager.Instance.localPlayerController;
    /// <summary>
    /// Counts a player only when alive, controlled, in the factory and not in the ship room.
    /// </summary>
    internal static bool Inside(PlayerControllerB? p) => p != null && p.isPlayerControlled &&
        !p.isPlayerDead && p.isInsideFactory && !p.isInHangarShipRoom;
    private bool RoundRunning => StartOfRound.Instance != null &&
        StartOfRound.Instance.shipHasLanded && !StartOfRound.Instance.inShipPhase;
    private bool Active => Options.EnableMod.Value && network != null && network.IsListening && RoundRunning && timeline.BlackedOut(Now);
    private float Interval => Settings.Safe(Options.Interval.Value, 25f, 1f, 3600f);

    private void Update()
    {
        NetworkManager? current = NetworkManager.Singleton;
        if (current == null || !current.IsListening || (!current.IsServer && !current.IsConnectedClient))
        {
            if (messaging != null) Detach();
            return;
        }
        if (current != network || messaging != current.CustomMessagingManager) Attach(current);
        if (messaging == null) return;
        voice.Bind(StartOfRound.Instance == null ? null : StartOfRound.Instance.voiceChatModule);
        // A client with no revision yet asks the host for the schedule every 2 seconds of unscaled
        // time until a state arrives.
        if (!network!.IsServer && timeline.Revision < 0 && Time.unscaledTime >= nextSync)
        {
            nextSync = Time.unscaledTime + 2.0f;
            using FastBufferWriter writer = new(1, Allocator.Temp, -1);
            messaging.SendNamedMessage(RequestMessage, NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
        }
        bool round = RoundRunning;
        // Clears the one-death guard once that player is actually dead.
        if (deathRequestedFor != null && deathRequestedFor.isPlayerDead) deathRequestedFor = null;
        if (round && !wasRound)
        {
            deathRequestedFor = null;
            CancelDeath("new round");
        }
        if (!round || !Options.EnableMod.Value) CancelDeath("round ended or disabled");
        ProcessDeath();
        if (round) powerAudio!.Prepare();
        else if (wasRound) powerAudio!.ResetCache();
        if (network.IsServer)
        {
            // When the round ends or the mod is off, the host ends any scheduled or cooling-down
            // event with reset, so no cooldown carries over.
            if (!round || !Options.EnableMod.Value) if (timeline.Scheduled || timeline.Phase(Now) == EventPhase.Cooldown) EndEvent(true);
            // The first natural roll comes one Interval after landing, not right away.
            if (round && !wasRound) nextCheck = Now + Interval;
            if (round && Options.EnableMod.Value && timeline.Scheduled && Now >= timeline.End) EndEvent(false);
            // Natural roll: with Interval 25 and Chance 0.03, every 25 seconds there is a 3%
            // chance of an event, but only while someone is indoors and no event is pending,
            // running or cooling down.
            if (round && Options.EnableMod.Value && Options.Natural.Value && !timeline.Pending(Now) &&
                timeline.Phase(Now) == EventPhase.Idle && Now >= nextCheck)
            {
                nextCheck = Now + Interval;
                if (HasIndoorPlayer() && random.NextDouble() < Settings.Safe(Options.Chance.Value, 0.03f, 0, 1)) StartEvent();
            }
        }
        wasRound = round;
        // Runs once per activation, clearing the flags from any earlier one and starting the
        // reaction window from the timeline.
        if (Active && !effectActive)
        {
            effectActive = true;
            killed = false;
            sampled = false;
            blackoutAcknowledged = false;
            blackoutWarning = false;
            reaction.Begin(Now, timeline.Start, timeline.GraceEnd, timeline.End);
            detectionArmed = false;
            voice.Disarm();
            blackout.Apply();
            // The start sounds play only for a new revision and only if the local player is
            // inside.
            if (soundedRevision != timeline.Revision)
            {
                soundedRevision = timeline.Revision;
                if (Inside(Local)) { powerAudio!.Play(); audio!.Play(); }
            }
            Log($"Event active; revision={timeline.Revision}, lights={blackout.Count}");
        }
        if (!Active && effectActive) RestoreEffects();
        DebugKeys();
    }

    private bool HasIndoorPlayer()
    {
        PlayerControllerB[]? players = StartOfRound.Instance == null ? null : StartOfRound.Instance.allPlayerScripts;
        if (players != null)
            foreach (PlayerControllerB player in players)
                if (Inside(player)) return true;
        return false;
    }

    private void LateUpdate()
    {
        if (!Active || !effectActive) return;
        // Reapplied every frame because lights can change after the first pass; Ready decides
        // whether detection may run.
        blackout.Apply();
        // Until the blackout is ready, all detection state is held off and a warning is logged
        // once per activation.
        if (!blackout.Ready)
        {
            blackoutAcknowledged = false;
            reaction.Reset();
            sampled = false;
            detectionArmed = false;
            voice.Disarm();
            if (!blackoutWarning)
            {
                blackoutWarning = true;
                Warn($"Blackout not ready; lethal detection blocked locally. interior={blackout.Interior}, collected={blackout.Collected}, excluded={blackout.Excluded}, unsupported={blackout.Unsupported}");
            }
            return;
        }
        // The reaction window restarts when the blackout is first confirmed, so any time spent
        // waiting for lights does not count.
        if (!blackoutAcknowledged)
        {
            blackoutAcknowledged = true;
            reaction.Begin(Now, timeline.Start, timeline.GraceEnd, timeline.End);
            if (Options.Logs.Value) Log(
                $"Blackout applied: interior={blackout.Interior}, collected={blackout.Collected}, controlled={blackout.Count}, changed={blackout.Changed}, excluded={blackout.Excluded}");
        }
        PlayerControllerB? p = Local;
        // Dropping the sample means the first frame back inside is not compared with a position
        // from outside.
        if (!Inside(p))
        {
            sampled = false;
            return;
        }
        if (!Lethal)
        {
            sampled = false;
            voice.Disarm();
            return;
        }
        // First lethal frame: the voice monitor is armed and the sample cleared, so this frame has
        // zero displacement.
        if (!detectionArmed)
        {
            detectionArmed = true;
            sampled = false;
            voice.Arm();
        }
        bool voiceViolation = detectionVoice && voice.Violates(voiceThreshold);
        Vector3 pos = p!.transform.position;
        // Delta is zero unless last frame sampled this same player. From (0,0,0) to (0.1,0.5,0.2),
        // ground movement measures only x and z, about 0.224; on a ladder all three axes count,
        // about 0.548.
        Vector3 delta = sampled && sampledPlayer == p ? pos - previousPosition : Vector3.zero;
        float displacement = p.isClimbingLadder ? delta.magnitude : new Vector2(delta.x, delta.z).magnitude;
        bool jumping = p.isFallingFromJump || (JumpingField?.GetValue(p) as bool? ?? false);
        // Input counts only when movement is enabled, chat is closed and the stick exceeds 0.1
        // (0.01 squared). A jump counts only while the controller is off the ground.
        bool movement = detectionMovement && ReactionWindow.Movement(
            !p.disableMoveInput && !p.isTypingChat && p.moveInputVector.sqrMagnitude > 0.01f,
            displacement, jumping && p.thisController != null && !p.thisController.isGrounded);
        previousPosition = pos;
        sampledPlayer = p;
        sampled = true;
        // Detection logging is throttled to once per 0.5 seconds.
        if (Options.Logs.Value && Time.unscaledTime >= nextLog)
        {
            nextLog = Time.unscaledTime + 0.5f;
            Log($"Detection: input={p.moveInputVector}, displacement={displacement:F5}, VAD={voice.IsVoiceActive}, mic={voice.Amplitude:F4}, threshold={voiceThreshold:F4}");
        }
        // If both fire, the reason is reported as movement.
        if (movement || voiceViolation) Kill(p, movement ? "movement" : "microphone");
    }

    /// <summary>
    /// Called by JumpPatch when a jump starts, so a jump kills even before any displacement is
    /// measured.
    /// </summary>
    internal void Jump(PlayerControllerB player)
    {
        if (Lethal && detectionMovement && ReferenceEquals(player, Local)) Kill(player, "jump");
    }

    /// <summary>
    /// killed is set only when scheduling succeeds, so a rejected attempt can be tried again next
    /// frame.
    /// </summary>
    private void Kill(PlayerControllerB player, string reason)
    {
        if (!Lethal || killed || !ReferenceEquals(player, Local) || !player.IsOwner || !Inside(player)) return;
        if (ScheduleDeath(player, reason)) killed = true;
    }

    /// <summary>
    /// Refuses anyone but the live local owner, or a player who already has a death requested;
    /// PendingDeath decides if a new timer may start.
    /// </summary>
    private bool ScheduleDeath(PlayerControllerB? player, string reason)
    {
        if (player == null || !ReferenceEquals(player, Local) || !player.IsOwner ||
            !player.isPlayerControlled || player.isPlayerDead || ReferenceEquals(deathRequestedFor, player)) return false;
        if (!pendingDeath.Schedule(Time.timeAsDouble)) return false;
        pendingPlayer = player;
        pendingReason = reason;
        Log($"Silence violation confirmed: {reason}; localOwner=true; death scheduled: 0.3s; due={pendingDeath.DueAt:F3}");
        return true;
    }

    /// <summary>
    /// Called every Update; the player is checked again each frame, because they may die, leave or
    /// lose ownership during the delay.
    /// </summary>
    private void ProcessDeath()
    {
        if (!pendingDeath.Pending) return;
        if (pendingPlayer == null || !ReferenceEquals(pendingPlayer, Local) || !pendingPlayer.IsOwner ||
            !pendingPlayer.isPlayerControlled || pendingPlayer.isPlayerDead)
        {
            CancelDeath("player unavailable or already dead");
            return;
        }
        // Consume returns true only once the delay is due; until then the death stays pending.
        if (!pendingDeath.Consume(Time.timeAsDouble)) return;
        // Pending fields are cleared before the kill, so the same death cannot run twice.
        PlayerControllerB player = pendingPlayer;
        string reason = pendingReason!;
        pendingPlayer = null;
        pendingReason = null;
        Log("Silence death delay elapsed; executing existing special death.");
        SpecialDeath(player, reason);
    }

    /// <summary>
    /// Logs only if something was actually pending; the clearing itself always runs.
    /// </summary>
    private void CancelDeath(string reason)
    {
        if (pendingDeath.Pending) Log("Silence pending death cancelled: " + reason);
        pendingDeath.Cancel();
        pendingPlayer = null;
        pendingReason = null;
    }

    /// <summary>
    /// Needs ragdoll index 1; without it the kill is skipped entirely. deathRequestedFor is set
    /// before KillPlayer so further calls are refused until the player is dead or a new round
    /// starts.
    /// </summary>
    private void SpecialDeath(PlayerControllerB? player, string reason)
    {
        if (player == null || !ReferenceEquals(player, Local) || !player.IsOwner ||
            !player.isPlayerControlled || player.isPlayerDead ||
            ReferenceEquals(deathRequestedFor, player)) return;
        List<GameObject>? ragdolls = StartOfRound.Instance == null ? null : StartOfRound.Instance.playerRagdolls;
        if (ragdolls == null || ragdolls.Count <= 1 || ragdolls[1] == null)
        {
            Warn("Head-burst ragdoll (index 1) unavailable; death skipped to avoid a partial vanilla death.");
            return;
        }
        deathRequestedFor = player;
        Log("Special death: " + reason + $"; localOwner=true; spawnBody=true; deathAnimation=1; prefab={ragdolls[1].name}; single KillPlayer call");
        player.KillPlayer(default, true, CauseOfDeath.Unknown, 1, default, false);
    }

    private void StartEvent()
    {
        // Host-only, and never on top of a pending or running event.
        if (network == null || !network.IsServer || !Options.EnableMod.Value || !RoundRunning || !HasIndoorPlayer() || timeline.Pending(Now) || timeline.BlackedOut(Now)) return;
        float min = Settings.Safe(Options.MinDuration.Value, 8f, 1f, 300f);
        // Max is raised to min if set lower, so the duration range is never negative.
        float max = Math.Max(min, Settings.Safe(Options.MaxDuration.Value, 12f, 1f, 300f));
        // Starts 0.75 seconds ahead, giving clients time to receive the state before the blackout
        // begins.
        double start = Now + 0.75;
        // With min 8, max 12 and a random draw of 0.5, the event lasts 10 seconds.
        double end = start + min + random.NextDouble() * (max - min);
        double grace = ReactionWindow.ChooseGrace(Settings.Safe(Options.GraceMin.Value, 1, 0, 300),
            Settings.Safe(Options.GraceMax.Value, 1.5f, 0, 300), end - start, random.NextDouble());
        // With start 100.75, end 110.75 and cooldown 60, cooldown ends at 170.75; the grace end is
        // start plus the chosen grace.
        timeline.Accept(timeline.Revision + 1, true, start, end, end + Settings.Safe(Options.Cooldown.Value, 60f, 0, 7200), start + grace);
        // Detection settings are taken from the host at scheduling time and sent along, so every
        // client uses the host's values.
        detectionMovement = Options.Movement.Value;
        detectionVoice = Options.Voice.Value;
        voiceThreshold = Settings.Safe(Options.Threshold.Value, 0.02f, 0.001f, 1f);
        Broadcast();
        Log($"Event scheduled: {start:F3} -> {end:F3}; grace ends={timeline.GraceEnd:F3}");
    }

    private void EndEvent(bool reset)
    {
        if (network == null || !network.IsServer) return;
        double now = Now;
        // Reset ends cooldown now; a natural end after End keeps the scheduled cooldown; an early
        // stop counts a full cooldown from now.
        double cooldownEnd = reset ? now : timeline.Scheduled && now >= timeline.End ? timeline.CooldownEnd
            : now + Settings.Safe(Options.Cooldown.Value, 60f, 0, 7200);
        // A new zero-length, unscheduled revision that clients accept and act on like any other.
        timeline.Accept(timeline.Revision + 1, false, now, now, Math.Max(now, cooldownEnd), null);
        nextCheck = reset ? now + Interval : EventTimeline.ResumeNaturalChecks(now, cooldownEnd);
        Broadcast();
        RestoreEffects();
    }

    private void Broadcast()
    {
        // The host is skipped; it already holds the timeline.
        foreach (ulong id in network!.ConnectedClientsIds)
            if (id != network.LocalClientId) SendState(id);
    }

    private void SendState(ulong id, bool snapshot = false)
    {
        if (messaging == null) return;
        using FastBufferWriter writer = new(64, Allocator.Temp, -1);
        // Fields are written in a fixed order that ReceiveState reads back exactly; version 3 lets
        // the receiver drop other layouts.
        int version = 3;
        writer.WriteValueSafe(version);
        writer.WriteValueSafe(timeline.Revision);
        writer.WriteValueSafe(timeline.Scheduled);
        writer.WriteValueSafe(timeline.Start);
        writer.WriteValueSafe(timeline.GraceEnd);
        writer.WriteValueSafe(snapshot);
        writer.WriteValueSafe(timeline.End);
        writer.WriteValueSafe(timeline.CooldownEnd);
        writer.WriteValueSafe(detectionMovement);
        writer.WriteValueSafe(detectionVoice);
        writer.WriteValueSafe(voiceThreshold);
        messaging.SendNamedMessage(StateMessage, id, writer, NetworkDelivery.ReliableSequenced);
    }

    private void ReceiveState(ulong sender, FastBufferReader reader)
    {
        // Only clients act on state, and only when it comes from the server.
        if (network!.IsServer || sender != NetworkManager.ServerClientId) return;
        try
        {
            reader.ReadValueSafe(out int version); reader.ReadValueSafe(out int newRevision);
            reader.ReadValueSafe(out bool scheduled);
            reader.ReadValueSafe(out double start); reader.ReadValueSafe(out double graceEnd);
            reader.ReadValueSafe(out bool snapshot);
            reader.ReadValueSafe(out double end); reader.ReadValueSafe(out double cooldownEnd);
            reader.ReadValueSafe(out bool movement); reader.ReadValueSafe(out bool heard);
            reader.ReadValueSafe(out float threshold);
            // The version is checked only after every field is read; a short buffer throws and is
            // caught below.
            if (version != 3) return;
            // Accept returns false for states it rejects, which are then ignored whole.
            if (!timeline.Accept(newRevision, scheduled, start, end, cooldownEnd, graceEnd)) return;
            detectionMovement = movement;
            detectionVoice = heard;
            voiceThreshold = Settings.Safe(threshold, 0.02f, 0.001f, 1f);
            // Local effects are dropped so Update reapplies them against the new timeline.
            RestoreEffects();
            // A snapshot of an event already under way marks its sound as played, so a late joiner
            // hears no start sound.
            if (snapshot && Now >= start) soundedRevision = newRevision;
        }
        catch (Exception exception) { Warn("Invalid state message ignored: " + exception.Message); }
    }

    /// <summary>
    /// Answers a sync request with a snapshot, only for clients the host knows.
    /// </summary>
    private void ReceiveRequest(ulong sender, FastBufferReader reader)
    {
        if (network!.IsServer && network.ConnectedClients.ContainsKey(sender))
            SendState(sender, true);
    }

    private void Attach(NetworkManager manager)
    {
        Detach(); network = manager; messaging = manager.CustomMessagingManager;
        if (messaging == null) return;
        messaging.RegisterNamedMessageHandler(StateMessage, ReceiveState);
        messaging.RegisterNamedMessageHandler(RequestMessage, ReceiveRequest);
        // The host seeds revision 0 as an idle timeline, so clients have something to sync to.
        if (network.IsServer) timeline.Accept(0, false, Now, Now, Now, null);
        // nextSync 0 makes a client send its first sync request at once.
        nextCheck = Now + Interval; nextSync = 0;
        Log("Network handlers ready.");
    }

    /// <summary>
    /// Resets every per-activation flag as well as lights and audio; the log appears only if an
    /// effect was live.
    /// </summary>
    private void RestoreEffects()
    {
        blackout.Restore();
        if (effectActive && Options.Logs.Value) Log($"Blackout restored: lights={blackout.Restored}");
        audio?.Stop();
        powerAudio?.Stop();
        effectActive = false; sampled = false; killed = false;
        detectionArmed = false; blackoutAcknowledged = false;
        reaction.Reset(); voice.Disarm();
    }

    private void Detach()
    {
        CancelDeath("network detach or plugin cleanup");
        RestoreEffects();
        voice.Bind(null);
        powerAudio?.ResetCache();
        deathRequestedFor = null;
        if (messaging != null)
        {
            messaging.UnregisterNamedMessageHandler(StateMessage);
            messaging.UnregisterNamedMessageHandler(RequestMessage);
        }
        messaging = null; network = null;
        // A fresh timeline with no revision makes a client poll the host again after reconnecting.
        timeline = new EventTimeline(); soundedRevision = -1; wasRound = false;
    }

    private void DebugKeys()
    {
        Keyboard keyboard = Keyboard.current;
        // Hotkeys work only when enabled in settings; F6 and F7 also need the host.
        if (!Options.Hotkeys.Value || keyboard == null) return;
        if (keyboard.f6Key.wasPressedThisFrame && network!.IsServer) StartEvent();
        if (keyboard.f7Key.wasPressedThisFrame && network!.IsServer) { Log("F7 stops the event; confirmed deaths remain scheduled (same policy as natural end)."); EndEvent(false); }
        if (keyboard.f8Key.wasPressedThisFrame) Log($"State={timeline.Phase(Now)}, pending={timeline.Pending(Now)}, revision={timeline.Revision}, remaining={Math.Max(0, timeline.End - Now):F2}, lights={blackout.Count}, blackoutReady={blackout.Ready}, pendingDeath={pendingDeath.Pending}, audio={audio!.Status}, power={powerAudio!.Status}");
        if (keyboard.f9Key.wasPressedThisFrame && !Active && Inside(Local)) audio!.Play();
        if (keyboard.f10Key.wasPressedThisFrame) powerAudio!.CyclePreview();
        if (keyboard.f11Key.wasPressedThisFrame && !Active && Inside(Local)) powerAudio!.Preview();
        // F12 schedules a death directly, without the event or Lethal check, but with the same
        // owner and alive checks.
        if (keyboard.f12Key.wasPressedThisFrame && Options.EnableMod.Value && RoundRunning) ScheduleDeath(Local, "F12 local debug test");
    }

    /// <summary>
    /// Skips cleanup when Awake has not set Options.
    /// </summary>
    private void OnDisable() { if (Options != null) Detach(); }
    private void OnDestroy()
    {
        Detach(); audio?.Dispose(); powerAudio?.Dispose(); harmony?.UnpatchAll(harmony.Id);
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

/// <summary>
/// Prefix saves isJumping before the game's jump handler runs; Postfix reports only a change from
/// false to true, so a press during a jump does not count twice.
/// </summary>
[HarmonyPatch(typeof(PlayerControllerB), "Jump_performed")]
internal static class JumpPatch
{
    private static void Prefix(bool ___isJumping, out bool __state) => __state = ___isJumping;
    private static void Postfix(PlayerControllerB __instance, bool ___isJumping, bool __state)
    {
        if (!__state && ___isJumping) Plugin.Instance?.Jump(__instance);
    }
}
