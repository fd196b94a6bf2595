/*
 * Drives the Silence plug-in end to end inside the stub engine. Each test builds a Session, which
 * redirects the console, adds the plug-in, lets the test change its Settings, builds the World and
 * by default starts that world's NetworkManager as host on a new loopback port. The test then
 * advances game time with Run, Press or Until and checks the captured log, the light values and
 * the player's fields. Network tests add a second NetworkManager as client or host and exchange
 * named messages written with Send and Write and decoded with Read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using GameNetcodeStuff;
using HarmonyLib;
using Silence;
using Stubs;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// The plug-in as BepInEx loads it, on a round built by the stand-ins, its log and the stand-ins' lines captured.
internal sealed class Session : IDisposable {
	/// <summary>
	/// Ports run 47301, 47302 and so on, one per Session, so no two sessions in a run listen on the
	/// same port. The plain static increment relies on tests running one at a time.
	/// </summary>
	private static int lastPort = 47300;
	public readonly int Port = ++lastPort;
	public readonly StringWriter Output = new();
	public readonly GameObject PluginObject = new("Silence");
	public readonly Plugin Plugin;
	public readonly World World;
	public string Log => Output.ToString();

	public Session(Action<Settings>? configure = null, bool host = true) {
		// The redirect comes before AddComponent, which in the stub already runs the plug-in's
		// Awake, so nothing written during the load is missed.
		Console.SetOut(Output);
		Plugin = PluginObject.AddComponent<Plugin>();
		// configure runs only after that Awake. The first test sets Hotkeys to true here yet still
		// reads Hotkeys = false from the config file.
		configure?.Invoke(Plugin.Options);
		World = World.Build();
		if (host) World.Network.StartHost(Port);
	}

	// An event started with F6 by the host, the local player inside, its grace one second after the lights go out.
	public static Session Event(Action<Settings>? configure = null) {
		// Equal GraceMin and GraceMax fix the grace at 1 s. The caller's configure runs after
		// these lines, so it can override them.
		var session = new Session(options => {
			options.Hotkeys.Value = true; options.GraceMin.Value = options.GraceMax.Value = 1;
			configure?.Invoke(options);
		});
		session.World.Local.isInsideFactory = true;
		session.Press(Key.F6);
		return session;
	}

	/// <summary>
	/// Steps in 0.02 s frames while the summed t stays below seconds, so Run(2) gives about 100
	/// frames; summing 0.02 in double can add one more.
	/// </summary>
	public void Run(double seconds) { for (double t = 0; t < seconds; t += 0.02) Engine.Frame(0.02f); }
	// Frames until the connection has carried what is awaited, in real time.
	public void Until(Func<bool> done) {
		// Each pass runs a frame, so messages queued by the socket threads get handled, then
		// sleeps 5 ms. After 5000 ms it stops without failing and leaves the failure to the
		// assertion that follows.
		for (var clock = Stopwatch.StartNew(); !done() && clock.ElapsedMilliseconds < 5000; Thread.Sleep(5)) Engine.Frame(0.02f);
	}

	/// <summary>
	/// The key reads as pressed only in this one frame, since Engine.Frame releases every key at
	/// its end.
	/// </summary>
	public void Press(Key key) { Keyboard.current[key].Press(); Engine.Frame(0.02f); }
	public void Dispose() { UnityEngine.Object.Destroy(PluginObject); UnityEngine.Object.Destroy(World.Root); }
}

public class PluginTests {
	private const string Killed = "[Game] Player0 killed: cause=Unknown, deathAnimation=1";
	private static readonly string ConfigPath = Path.Combine("BepInEx", "config", "local.silence.cfg");
	/// <summary>
	/// Dark means intensity 0 and culling mask 0. Lit means the Light stub's defaults, 1 and -1.
	/// </summary>
	private static void Dark(Light light) => Assert.Equal((0f, 0), (light.intensity, light.cullingMask));
	private static void Lit(Light light) => Assert.Equal((1f, -1), (light.intensity, light.cullingMask));
	/// <summary>
	/// Invokes the private handler by reflection with no arguments; this is the same method the
	/// first test checks Harmony has patched.
	/// </summary>
	private static void Jump(PlayerControllerB player) => AccessTools.Method(typeof(PlayerControllerB), "Jump_performed").Invoke(player, null);
	private static int Count(Session session, string text) => Regex.Matches(session.Log, Regex.Escape(text)).Count;

	private static void Send(NetworkManager from, string name, ulong to, Action<FastBufferWriter> write) {
		using var writer = new FastBufferWriter(64, Allocator.Temp);
		write(writer);
		from.CustomMessagingManager!.SendNamedMessage(name, to, writer, NetworkDelivery.ReliableSequenced);
	}

	/// <summary>
	/// Values go out as their raw bytes in call order, and Read takes the same sizes back in the
	/// same order, so the writer and the reader must agree on every type.
	/// </summary>
	private static void Write<T>(FastBufferWriter writer, params T[] values) where T : unmanaged {
		foreach (T value in values) writer.WriteValueSafe(value);
	}

	private static T Read<T>(ref FastBufferReader reader) where T : unmanaged { reader.ReadValueSafe(out T value); return value; }

	[Fact]
	public void LoadWritesTheDefaultsLoadsTheShhAsMonoAndPatchesJump() {
		File.Delete(ConfigPath);
		using var session = new Session(options => options.Hotkeys.Value = true);
		// The regex takes each "key = value" line in file order, so this checks the defaults and
		// the order the settings are written in.
		Assert.Equal("EnableMod = true,Natural = true,Logs = false,Hotkeys = false,Interval = 25,Chance = 0.03,MinDuration = 8,"
			+ "MaxDuration = 12,GraceMin = 1,GraceMax = 1.5,Cooldown = 60,Movement = true,Voice = true,Threshold = 0.02,Sound = true,"
			+ "Volume = 0.8,SoundFile = shh.wav", string.Join(",", Regex.Matches(File.ReadAllText(ConfigPath), "^\\w+ = .*$", RegexOptions.Multiline)));
		Assert.Contains("Ready: shh.wav", session.Log);
		Assert.Contains("local.silence", Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Jump_performed"))!.Owners);
		session.World.Local.isInsideFactory = true;
		session.Press(Key.F9);
		Assert.Contains("[Audio] Silence plays 'Silence shh' at volume 0.80", session.Log);
	}

	[Fact]
	public void NaturalEventStartsOnlyWithSomeoneInsideAndNaturalOn() {
		using (var session = new Session(options => { options.Chance.Value = 1; options.Interval.Value = 1; })) {
			// With Chance 1 and Interval 1, three seconds with no one inside give no event, and
			// 1.5 s after the player goes inside exactly one is scheduled.
			session.Run(3);
			Assert.Equal(0, Count(session, "Event scheduled"));
			session.World.Local.isInsideFactory = true;
			session.Run(1.5);
			Assert.Equal(1, Count(session, "Event scheduled"));
		}
		using (var session = new Session(options => { options.Chance.Value = 1; options.Interval.Value = 1; options.Natural.Value = false; })) {
			session.World.Local.isInsideFactory = true;
			session.Run(3);
			Assert.Equal(0, Count(session, "Event scheduled"));
		}
	}

	[Fact]
	public void BlackoutDarkensTheInteriorOnlyAndEndsWithTheEventThenCooldownHolds() {
		using var session = new Session(options => {
			options.Chance.Value = 1; options.Interval.Value = 1; options.MinDuration.Value = options.MaxDuration.Value = 2;
			options.Cooldown.Value = 5; options.Hotkeys.Value = true;
		});
		session.World.Local.isInsideFactory = true;
		session.Run(2.2);
		Assert.All(session.World.Interior, Dark);
		Assert.All(session.World.Untouched, Lit);
		session.Run(2);
		Assert.All(session.World.Interior, Lit);
		// The second event must not be scheduled by 8.2 s of game time but must be by 10 s, which
		// brackets where the 5 s cooldown lets the next roll through.
		session.Run(4);
		Assert.Equal(1, Count(session, "Event scheduled"));
		session.Run(1.8);
		Assert.Equal(2, Count(session, "Event scheduled"));
	}

	[Fact]
	public void WalkingKillsOnlyInsideAfterTheGraceWithTheHeadBurst() {
		using var session = Session.Event();
		var player = session.World.Local;
		player.moveInputVector = new Vector2(0, 1);
		session.Run(1.5);
		player.moveInputVector = default;
		// Stopping before leaving and walking only outside must log no violation at all. Back
		// inside, the kill must land between 0.2 and 0.4 s, which fits the 0.3 s delay
		// PendingDeath shows in RuleTests.
		player.isInsideFactory = false;
		session.Run(0.5);
		player.moveInputVector = new Vector2(0, 1);
		session.Run(0.5);
		Assert.DoesNotContain("violation", session.Log);
		player.isInsideFactory = true;
		session.Run(0.2);
		Assert.DoesNotContain(Killed, session.Log);
		session.Run(0.2);
		Assert.Contains(Killed, session.Log);
		Assert.True(player.isPlayerDead);
	}

	[Fact]
	public void JumpingInTheLethalWindowKills() {
		using var session = Session.Event();
		session.Run(2);
		Jump(session.World.Local);
		session.Run(0.4);
		Assert.Contains("violation confirmed: jump", session.Log);
		Assert.Contains(Killed, session.Log);
	}

	[Fact]
	public void SpeakingAboveTheThresholdKillsUnlessVoiceIsOff() {
		foreach (bool voice in new[] { true, false }) {
			// Amplitude 0.05 is below the 0.1 threshold and kills no one in 1 s. Amplitude 0.2 is
			// above it and gives the microphone violation only when Voice is on.
			using var session = Session.Event(options => { options.Threshold.Value = 0.1f; options.Voice.Value = voice; });
			session.Run(2);
			session.World.Voice.IsSpeaking = true;
			session.World.Voice.Amplitude = 0.05f;
			session.Run(1);
			Assert.DoesNotContain(Killed, session.Log);
			session.World.Voice.Amplitude = 0.2f;
			session.Run(0.5);
			Assert.Equal(voice, session.Log.Contains("violation confirmed: microphone"));
		}
	}

	[Fact]
	public void ClientGetsTheStateOnRequestAndTheHostsEventWithItsSettings() {
		using var session = new Session(options => { options.Hotkeys.Value = true; options.Movement.Value = false; options.Threshold.Value = 0.3f; });
		var client = new GameObject("Client").AddComponent<NetworkManager>();
		client.StartClient(session.Port);
		var states = new List<string>();
		// Every time is multiplied by 0 so the strings do not depend on when the test runs; the
		// ints, bools and float keep their values.
		client.CustomMessagingManager!.RegisterNamedMessageHandler("Silence.v032.state", (sender, reader) => states.Add(
			$"{Read<int>(ref reader)} {Read<int>(ref reader)} {Read<bool>(ref reader)} {Read<double>(ref reader) * 0} {Read<double>(ref reader) * 0}"
			+ $" {Read<bool>(ref reader)} {Read<double>(ref reader) * 0} {Read<double>(ref reader) * 0} {Read<bool>(ref reader)} {Read<bool>(ref reader)} {Read<float>(ref reader)}"));
		// Until the host's handshake arrives, the client has no id and no server time offset.
		session.Until(() => client.IsConnectedClient);
		Send(client, "Silence.v032.sync", NetworkManager.ServerClientId, writer => { });
		session.Until(() => states.Count == 1);
		session.World.Local.isInsideFactory = true;
		session.Press(Key.F6);
		session.Until(() => states.Count == 2);
		// The first state answers the empty sync request before any event. The second comes after
		// F6 without a request; its second int is now 1 and its last three fields match this
		// session's Movement off, Voice on and Threshold 0.3.
		Assert.Equal(new[] { "3 0 False 0 0 True 0 0 False False 0", "3 1 True 0 0 False 0 0 False True 0.3" }, states);
		UnityEngine.Object.Destroy(client.gameObject);
	}

	[Fact]
	public void HotkeysStartEndAndTestDeathOnlyWhenOn() {
		using (var session = Session.Event()) {
			session.Run(1);
			Assert.All(session.World.Interior, Dark);
			session.Press(Key.F7);
			Assert.All(session.World.Interior, Lit);
			session.Press(Key.F12);
			session.Run(0.4);
			Assert.Contains(Killed, session.Log);
		}
		using (var session = new Session()) {
			session.World.Local.isInsideFactory = true;
			session.Run(0.1);
			string before = session.Log;
			foreach (Key key in Enum.GetValues<Key>()) session.Press(key);
			session.Run(1);
			Assert.Equal(before, session.Log);
		}
	}

	[Fact]
	public void DestroyingThePluginRestoresTheLightsAndUnregistersItsHandlers() {
		using var session = Session.Event();
		var client = new GameObject("Client").AddComponent<NetworkManager>();
		client.StartClient(session.Port);
		session.Until(() => client.IsConnectedClient);
		session.Run(1);
		Assert.All(session.World.Interior, Dark);
		UnityEngine.Object.Destroy(session.PluginObject);
		Assert.All(session.World.Interior, Lit);
		int answers = 0;
		client.CustomMessagingManager!.RegisterNamedMessageHandler("Silence.v032.state", (sender, reader) => answers++);
		Send(client, "Silence.v032.sync", NetworkManager.ServerClientId, writer => { });
		// The pause lets the sync cross the socket, and the frames let the host handle it. No
		// state may come back once the plug-in is gone.
		Thread.Sleep(200);
		session.Run(0.1);
		Assert.Equal(0, answers);
		UnityEngine.Object.Destroy(client.gameObject);
	}

	[Fact]
	public void ShhAudioRefusesAbsolutePathsMissingFilesAndOtherExtensions() {
		using var session = new Session();
		foreach (var (file, reason) in new[] { ("/tmp/shh.wav", "Use a relative audio filename."), ("missing.wav", "Sound file missing"), ("Tests.dll", "Use WAV or OGG.") }) {
			session.Plugin.Options.SoundFile.Value = file;
			var audio = new ShhAudio(session.Plugin);
			// The stub runs the coroutine through inside StartCoroutine, so Status is already
			// final on the next line.
			session.Plugin.StartCoroutine(audio.Load());
			Assert.Equal(reason, audio.Status);
			audio.Play();
		}
		Assert.DoesNotContain("plays", session.Log);
	}

	[Fact]
	public void ClientIgnoresStatesOfAnotherVersionOrCutOff() {
		using var session = new Session(host: false);
		// This host is the first to accept a connection, so the world's manager joins as client id
		// 1, the id the states below are sent to.
		var host = new GameObject("Host").AddComponent<NetworkManager>();
		host.StartHost(session.Port);
		session.World.Network.StartClient(session.Port);
		session.World.Local.isInsideFactory = true;
		session.Until(() => session.World.Network.IsConnectedClient);
		double start = host.ServerTime.Time;
		void State(int version, bool cut) => Send(host, "Silence.v032.state", 1, writer => {
			Write(writer, version, 1);
			Write(writer, true);
			Write(writer, start, start + 0.5);
			// A cut state ends after the two times, so reading its remaining fields runs past the
			// end of the payload.
			if (cut) return;
			Write(writer, false);
			Write(writer, start + 5, start + 10);
			Write(writer, true, true);
			Write(writer, 0.02f);
		});
		State(4, false);
		State(3, true);
		session.Until(() => session.Log.Contains("Invalid state message ignored"));
		session.Run(0.1);
		Assert.DoesNotContain("Event active", session.Log);
		// Only this full version 3 state is taken, so neither refused message used up sequence 1.
		State(3, false);
		session.Until(() => session.Log.Contains("Event active"));
		Assert.All(session.World.Interior, Dark);
		UnityEngine.Object.Destroy(host.gameObject);
	}

	[Fact]
	public void DeathIsSkippedWithoutTheHeadBurstRagdoll() {
		using var session = new Session(options => options.Hotkeys.Value = true);
		// Removing index 1 leaves no head-burst ragdoll, so F12 logs the problem and the player
		// stays alive.
		session.World.Round.playerRagdolls.RemoveAt(1);
		session.Press(Key.F12);
		session.Run(0.4);
		Assert.Contains("Head-burst ragdoll (index 1) unavailable", session.Log);
		Assert.False(session.World.Local.isPlayerDead);
	}
}
