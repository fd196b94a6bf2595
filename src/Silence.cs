/*
 * Support code for a timed darkness event in which moving or speaking while the lights are out is
 * punished. Blackout gathers the lights of the current generated dungeon, zeroes their culling
 * mask and intensity while saving the old values, and puts them back on Restore or when the
 * dungeon changes. EventTimeline checks revisioned schedules and maps a time to a phase.
 * ReactionWindow and PendingDeath turn that phase into a per-client lethal window and a short
 * delayed kill, while VoiceMonitor and ReactionWindow.Movement judge violations. ShhAudio and
 * PowerOffAudio load optional clips from beside the plugin and play them through their own
 * AudioSource at the configured volume, reading Settings for the bound config entries.
 */
using BepInEx.Configuration;
using Dissonance;
using DunGen;
using GameNetcodeStuff;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

namespace Silence {
	/// <summary>
	/// Apply is called repeatedly, and state carries across calls: a candidate set gathered once
	/// per dungeon, a dictionary of saved values for the lights it has hidden, and a flag marking
	/// collection as done.
	/// </summary>
	internal sealed class Blackout {
		internal int Count => masks.Count;
		internal int Collected => candidates.Count;
		/// <summary>
		/// These counters are recomputed on each Apply pass; Restored is set only by Restore.
		/// </summary>
		internal int Excluded { get; private set; }
		internal int Changed { get; private set; }
		internal int Unsupported { get; private set; }
		internal int Restored { get; private set; }
		internal bool Ready { get; private set; }
		/// <summary>
		/// The Unity object check makes a destroyed or never-set dungeon read "not ready".
		/// </summary>
		internal string Interior => dungeon ? dungeon.name : "not ready";

		/// <summary>
		/// An entry here means this class hid the light and holds the mask and intensity to give
		/// back.
		/// </summary>
		private readonly Dictionary<Light, SavedLight> masks = new Dictionary<Light, SavedLight>();
		/// <summary>
		/// A set, so a light reached through tiles, the powered-light list and the animators is
		/// handled once.
		/// </summary>
		private readonly HashSet<Light> candidates = new HashSet<Light>();
		/// <summary>
		/// Reused scratch buffer for GetComponentsInChildren, so each tile does not allocate a new
		/// list.
		/// </summary>
		private readonly List<Light> extra = new List<Light>();
		private Dungeon dungeon;
		private bool collected;
		/// <summary>
		/// Unscaled-time throttle so collection is attempted at most once per second while not yet
		/// collected.
		/// </summary>
		private float nextCollection;

		/// <summary>
		/// Destroyed lights and directional lights count as excluded, as do lights under held
		/// items, players, enemies, UI canvases or particle systems.
		/// </summary>
		private static bool Exclude(Light light) {
			return !light || light.type == LightType.Directional
				|| light.GetComponentInParent<GrabbableObject>() || light.GetComponentInParent<PlayerControllerB>()
				|| light.GetComponentInParent<EnemyAI>() || light.GetComponentInParent<Canvas>()
				|| light.GetComponentInParent<ParticleSystem>();
		}

		/// <summary>
		/// The true flag also picks up lights on inactive children. Collected is set only if every
		/// source is walked without throwing.
		/// </summary>
		private void Collect(Dungeon current, RoundManager round) {
			dungeon = current;
			foreach (Tile tile in current.AllTiles) if (tile) {
				extra.Clear(); tile.GetComponentsInChildren(true, extra);
				foreach (Light light in extra) candidates.Add(light);
			}
			// The IsChildOf filter keeps powered lights outside this dungeon out of the blackout.
			var direct = round.allPoweredLights;
			if (direct != null) foreach (Light light in direct)
					if (light && light.transform.IsChildOf(current.transform)) candidates.Add(light);
			var animators = round.allPoweredLightsAnimators;
			if (animators != null) foreach (Animator animator in animators)
					if (animator && animator.transform.IsChildOf(current.transform)) {
						extra.Clear(); animator.GetComponentsInChildren(true, extra);
						foreach (Light light in extra) candidates.Add(light);
					}
			extra.Clear(); collected = true;
		}

		internal void Apply() {
			// Cleared first, so Ready is true only after a complete pass.
			Ready = false;
			var round = RoundManager.Instance;
			var generator = round && round.dungeonGenerator ? round.dungeonGenerator.Generator : null;
			var current = generator?.CurrentDungeon;
			// With no loaded, finished dungeon, any earlier blackout is undone so no light is left
			// dark.
			if (!round || round.dungeonIsGenerating || !round.dungeonCompletedGenerating || !current || !current.gameObject.scene.isLoaded) {
				if (collected) Restore();
				return;
			}
			// A different dungeon means the saved lights belong to an old level; Restore clears
			// all state so collection runs again.
			if (dungeon != current) Restore();
			if (!collected) {
				if (Time.unscaledTime < nextCollection) return;
				nextCollection = Time.unscaledTime + 1f;
				// An empty tile list is treated as not ready: it returns before collecting, so
				// collected stays false and the next attempt comes a second later.
				if (current.AllTiles.Count == 0) return;
				try { Collect(current, round); } catch (Exception) {
					// Restore resets the throttle to zero, so it is pushed out again here;
					// Unsupported reports the failure.
					Restore(); nextCollection = Time.unscaledTime + 1f; Unsupported = 1; return;
				}
			}
			// Reset on each pass, so the counters describe this pass rather than accumulating.
			int masked = 0; Excluded = 0; Unsupported = 0; Changed = 0;
			foreach (Light light in candidates) {
				// A hidden light that now falls under an excluded parent gets its saved values
				// back.
				if (Exclude(light)) { Excluded++; Release(light); continue; }
				if (light.bakingOutput.lightmapBakeType == LightmapBakeType.Baked) { Unsupported++; continue; }
				try {
					// Only a light still visibly lit counts as changed, so lights already hidden
					// on earlier passes are not counted again.
					if (light.enabled && light.gameObject.activeInHierarchy && light.intensity != 0f && light.cullingMask != 0) Changed++;
					Hide(light);
					// masked counts lights confirmed dark; with 40 candidates, 3 excluded and 37
					// hidden, masked is 37 and, with no unsupported light, Ready becomes true.
					if (light.intensity == 0f && light.cullingMask == 0) masked++;
				} catch (Exception) { Unsupported++; }
			}
			Ready = masked > 0 && Unsupported == 0;
		}

		/// <summary>
		/// The first time, current values are saved. If the game later relights the light, any
		/// nonzero mask or intensity replaces the saved one, so restoring returns the latest lit
		/// state; zeros never overwrite saved values.
		/// </summary>
		private void Hide(Light light) {
			if (!masks.TryGetValue(light, out SavedLight saved)) {
				masks.Add(light, saved = new SavedLight { Mask = light.cullingMask, Intensity = light.intensity });
			} else {
				if (light.cullingMask != 0) saved.Mask = light.cullingMask;
				if (light.intensity != 0f) saved.Intensity = light.intensity;
			}
			light.cullingMask = 0; light.intensity = 0f;
		}

		private void Release(Light light) {
			// `is null` catches a true null key, while the Unity check below skips writing to a
			// destroyed light but still drops its entry.
			if (light is null || !masks.TryGetValue(light, out SavedLight old)) return;
			// Only fields still at zero are restored, so a value the game set in between is kept.
			if (light) { if (light.cullingMask == 0) light.cullingMask = old.Mask; if (light.intensity == 0f) light.intensity = old.Intensity; }
			masks.Remove(light);
		}

		/// <summary>
		/// Destroyed lights are skipped and not counted. Clearing the throttle lets the next Apply
		/// collect at once.
		/// </summary>
		internal void Restore() {
			Restored = 0;
			foreach (KeyValuePair<Light, SavedLight> saved in masks) if (saved.Key) {
				if (saved.Key.cullingMask == 0) saved.Key.cullingMask = saved.Value.Mask;
				if (saved.Key.intensity == 0f) saved.Key.intensity = saved.Value.Intensity;
				Restored++;
			}
			masks.Clear(); candidates.Clear(); extra.Clear(); dungeon = null; collected = false; Ready = false; nextCollection = 0f;
		}

		private sealed class SavedLight { internal int Mask; internal float Intensity; }
	}

	/// <summary>
	/// Play has nothing to play until the Load coroutine has finished; Status reports the outcome.
	/// </summary>
	internal sealed class ShhAudio {
		internal string Status { get; private set; } = "Not loaded";
		private readonly Plugin plugin;
		private readonly AudioSource source;
		private AudioClip clip;

		internal ShhAudio(Plugin owner) {
			// A 2D, unpanned source without doppler or reverb zones, so the sound plays the same
			// wherever the listener is.
			plugin = owner; source = owner.gameObject.AddComponent<AudioSource>(); source.playOnAwake = false;
			source.loop = false; source.spatialBlend = 0f; source.panStereo = 0f; source.dopplerLevel = 0f; source.bypassReverbZones = true;
		}

		internal IEnumerator Load() {
			string path = null;
			try {
				string directory = Path.GetDirectoryName(plugin.Info.Location), relative = plugin.Options.SoundFile.Value;
				// Rooted names are rejected; the combined path is then normalised and must stay
				// under the plugin folder, so a name such as "../x.wav" fails the StartsWith
				// check.
				if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative)) throw new IOException("Use a relative audio filename.");
				path = Path.GetFullPath(Path.Combine(directory, relative));
				if (!path.StartsWith(Path.GetFullPath(directory) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Audio must be inside the plugin directory.");
				if (!File.Exists(path)) throw new FileNotFoundException("Sound file missing", path);
				// 32L << 20 is 33,554,432 bytes.
				if (new FileInfo(path).Length > 32L << 20) throw new IOException("Sound exceeds 32 MiB.");
				string extension = Path.GetExtension(path).ToLowerInvariant();
				if (extension != ".wav" && extension != ".ogg") throw new IOException("Use WAV or OGG.");
			} catch (Exception ex) { Status = ex.Message; plugin.Warn($"Sound skipped: {Status}"); }
			// Status is still "Not loaded" only when every check passed.
			if (path == null || Status != "Not loaded") yield break;
			using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, Path.GetExtension(path).Equals(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioType.OGGVORBIS : AudioType.WAV);
			yield return request.SendWebRequest();
			try {
				if (request.result != UnityWebRequest.Result.Success) throw new IOException(request.error);
				var decoded = DownloadHandlerAudioClip.GetContent(request);
				// GetContent can yield nothing, an empty clip or a long clip, and each is refused
				// the same way.
				if (!decoded || decoded.samples == 0 || decoded.length > 30f) throw new IOException("Invalid sound or longer than 30 seconds.");
				if (decoded.channels > 1) {
					var samples = new float[decoded.samples * decoded.channels];
					if (!decoded.GetData(samples, 0)) throw new IOException("Could not decode sound samples.");
					var mono = new float[decoded.samples];
					// Interleaved samples are averaged per frame: for stereo, mono[5] is
					// (samples[10] + samples[11]) / 2.
					for (int i = 0; i < mono.Length; i++) for (int c = 0; c < decoded.channels; c++) mono[i] += samples[i * decoded.channels + c] / decoded.channels;
					clip = AudioClip.Create("Silence shh", mono.Length, 1, decoded.frequency, false);
					// Once the samples are copied into the new mono clip, the multi-channel clip
					// is destroyed.
					clip.SetData(mono, 0); UnityEngine.Object.Destroy(decoded);
				} else clip = decoded;
				Status = $"Ready: {Path.GetFileName(path)}"; plugin.Log(Status);
			} catch (Exception ex) { Status = ex.Message; plugin.Warn($"Sound skipped: {Status}"); }
		}
		/// <summary>
		/// Volume falls back to 0.8 if NaN or infinite and is clamped to 0–1; PlayOneShot lets
		/// repeated plays overlap.
		/// </summary>
		internal void Play() { if (clip && plugin.Options.Sound.Value) source.PlayOneShot(clip, Settings.Safe(plugin.Options.Volume.Value, 0.8f, 0f, 1f)); }
		internal void Stop() => source.Stop();
		internal void Dispose() { source.Stop(); if (clip) UnityEngine.Object.Destroy(clip); UnityEngine.Object.Destroy(source); }
	}

	/// <summary>
	/// Holds the latest accepted schedule; all times are in whatever clock the callers pass in.
	/// </summary>
	internal sealed class EventTimeline {
		internal bool Scheduled { get; private set; }
		internal double Start { get; private set; }
		internal double GraceEnd { get; private set; }
		internal double End { get; private set; }
		internal double CooldownEnd { get; private set; }
		/// <summary>
		/// Starts at -1 so that revision 0 can be the first accepted.
		/// </summary>
		internal int Revision { get; private set; } = -1;

		/// <summary>
		/// Refuses stale or repeated revisions, non-finite times and any order other than start ≤
		/// grace ≤ end ≤ cooldownEnd; scheduled events must last 1 to 300 seconds. On refusal
		/// nothing changes. With revision 3, start 100, grace 101.2, end 110 and cooldown 170, the
		/// schedule is accepted, and a second call with revision 3 is refused.
		/// </summary>
		internal bool Accept(int revision, bool scheduled, double start, double end, double cooldownEnd, double? graceEnd = null) {
			double grace = graceEnd ?? start;
			if (!Finite(grace) || grace < start || grace > end) return false;
			if (revision <= Revision || !Finite(start) || !Finite(end) || !Finite(cooldownEnd) || end < start || cooldownEnd < end
				|| (scheduled && (end - start < 1 || end - start > 300))) return false;
			Revision = revision; Scheduled = scheduled; Start = start; End = end; GraceEnd = grace; CooldownEnd = cooldownEnd;
			return true;
		}

		/// <summary>
		/// With start 100, grace 101, end 110 and cooldown 170: at 100.5 the phase is Warning, at
		/// 105 Active, at 120 Cooldown, and at 170 Idle. The Cooldown branch does not require
		/// Scheduled.
		/// </summary>
		internal EventPhase Phase(double now) => Scheduled && now >= Start && now < End ? now < GraceEnd ? EventPhase.Warning : EventPhase.Active
			: now >= End && now < CooldownEnd ? EventPhase.Cooldown : EventPhase.Idle;

		/// <summary>
		/// True in both the Warning and Active phases.
		/// </summary>
		internal bool BlackedOut(double now) => Scheduled && now >= Start && now < End;
		internal bool Pending(double now) => Scheduled && now < Start;

		// An administrative end keeps natural checks suppressed for any remaining cooldown.
		internal static double ResumeNaturalChecks(double now, double cooldownEnd) => Math.Max(now, cooldownEnd);
		private static bool Finite(double x) => !double.IsNaN(x) && !double.IsInfinity(x);
	}

	/// <summary>
	/// Only one kill can wait at a time. Schedule refuses while one is pending, so repeated
	/// violations do not push back DueAt; Consume returns true once the time is reached.
	/// </summary>
	internal sealed class PendingDeath {
		internal bool Pending { get; private set; }
		internal double DueAt { get; private set; }
		internal bool Schedule(double now) {
			if (Pending || double.IsNaN(now) || double.IsInfinity(now)) return false;
			Pending = true; DueAt = now + Delay;
			return true;
		}
		internal bool Consume(double now) {
			if (!Pending || now < DueAt) return false;
			Pending = false;
			return true;
		}
		internal void Cancel() { Pending = false; DueAt = 0; }
		/// <summary>
		/// Seconds between scheduling and the kill becoming due.
		/// </summary>
		internal const double Delay = 0.3;
	}

	internal enum EventPhase { Idle, Warning, Active, Cooldown }

	/// <summary>
	/// Values are read through each entry's Value when used, so config changes apply without
	/// rebinding.
	/// </summary>
	internal sealed class Settings {
		internal readonly ConfigEntry<bool> EnableMod, Natural, Movement, Voice, Sound, Logs, Hotkeys;
		internal readonly ConfigEntry<float> Interval, Chance, MinDuration, MaxDuration, GraceMin, GraceMax, Cooldown, Threshold, Volume;
		internal readonly ConfigEntry<string> SoundFile;

		internal Settings(ConfigFile config) {
			EnableMod = config.Bind("General", "EnableMod", true, "Turns the mod on.");
			Natural = config.Bind("General", "Natural", true, "The host starts events by chance.");
			Logs = config.Bind("General", "Logs", false, "Logs blackout and detection details.");
			Hotkeys = config.Bind("General", "Hotkeys", false, "Debug keys F6 to F12.");
			Interval = config.Bind("Timing", "Interval", 25f, "Seconds between chances of an event.");
			Chance = config.Bind("Timing", "Chance", 0.03f, "Chance of an event at each check.");
			MinDuration = config.Bind("Timing", "MinDuration", 8f, "Shortest event, seconds.");
			MaxDuration = config.Bind("Timing", "MaxDuration", 12f, "Longest event, seconds.");
			GraceMin = config.Bind("Timing", "GraceMin", 1f, "Shortest grace, seconds.");
			GraceMax = config.Bind("Timing", "GraceMax", 1.5f, "Longest grace, seconds.");
			Cooldown = config.Bind("Timing", "Cooldown", 60f, "Seconds after an event before the next.");
			Movement = config.Bind("Detection", "Movement", true, "Moving or jumping kills.");
			Voice = config.Bind("Detection", "Voice", true, "Being heard kills.");
			Threshold = config.Bind("Detection", "Threshold", 0.02f, "Microphone amplitude that is heard.");
			Sound = config.Bind("Audio", "Sound", true, "Plays the sounds.");
			Volume = config.Bind("Audio", "Volume", 0.8f, "Volume of the sounds.");
			SoundFile = config.Bind("Audio", "SoundFile", "shh.wav", "Shh sound, relative to the plug-in's folder.");
		}

		/// <summary>
		/// NaN or infinity gives the fallback, and anything else is clamped: Safe(1.7, 0.8, 0, 1)
		/// is 1.
		/// </summary>
		internal static float Safe(float value, float fallback, float min, float max) {
			return float.IsNaN(value) || float.IsInfinity(value) ? fallback : Math.Min(max, Math.Max(min, value));
		}
	}

	internal sealed class ReactionWindow {
		/// <summary>
		/// Displacement at or below this counts as standing still, even with input held.
		/// </summary>
		private const float MinStep = 0.005f;
		private bool open;
		private double lethalFrom;

		// A client that sees the blackout late still gets the whole grace, but never past the end.
		internal void Begin(double now, double start, double graceEnd, double end) {
			// Start 100, grace 101.5, end 110, seen at 103: 103 + 1.5 = 104.5, which is above
			// 101.5 and under 110, so the window becomes lethal at 104.5. If the blackout is seen
			// at 109, the value is capped to 110 and Lethal never holds.
			lethalFrom = Math.Min(end, Math.Max(graceEnd, now + (graceEnd - start)));
			open = true;
		}

		internal bool Lethal(double now, double end) => open && now >= lethalFrom && now < end;
		internal void Reset() { open = false; }

		// Pushed or sliding without input, or pressing into a wall, is not movement.
		internal static bool Movement(bool input, float displacement, bool airborne) => airborne || (input && displacement > MinStep);

		/// <summary>
		/// random is scaled across the gap between min and max, so swapped bounds still work, and
		/// the result is capped at duration: min 1, max 1.5, random 0.4 gives 1.2, but a duration
		/// of 0.8 gives 0.8.
		/// </summary>
		internal static double ChooseGrace(double min, double max, double duration, double random) {
			return Math.Min(duration, Math.Min(min, max) + random * Math.Abs(max - min));
		}
	}

	/// <summary>
	/// Bind the comms first and Arm for the event. Each Violates call reads the local player's
	/// state afresh, and Disarm clears the cached readings.
	/// </summary>
	internal sealed class VoiceMonitor {
		internal bool IsVoiceActive { get; private set; }
		internal float Amplitude { get; private set; }
		private DissonanceComms comms;
		private bool armed;

		internal void Bind(DissonanceComms module) { comms = module; }
		internal void Arm() { armed = true; }
		internal void Disarm() { armed = false; IsVoiceActive = false; Amplitude = 0f; }

		internal bool Violates(float threshold) {
			if (!armed || !comms) return false;
			var state = comms.FindPlayer(comms.LocalPlayerName);
			if (state == null) return false;
			IsVoiceActive = state.IsSpeaking; Amplitude = state.Amplitude;
			// Needs both the speaking flag and an amplitude at or above the threshold.
			return IsVoiceActive && Amplitude >= threshold;
		}
	}

	/// <summary>
	/// A poweroff.wav beside the plugin is preferred over the sound taken from the scene's breaker
	/// box. Prepare keeps looking, at most once a second, until that box sound is found, and
	/// ResetCache starts the search over.
	/// </summary>
	internal sealed class PowerOffAudio {
		internal string Status => $"custom={(custom ? "poweroff.wav" : "none")}, vanilla={(vanilla ? vanilla.name : "not found")}, preview={(previewCustom ? "custom" : "vanilla")}";
		private readonly Plugin plugin;
		private readonly AudioSource source;
		private AudioClip custom, vanilla;
		private bool previewCustom;
		private float nextSearch;

		internal PowerOffAudio(Plugin owner) {
			plugin = owner; source = owner.gameObject.AddComponent<AudioSource>(); source.playOnAwake = false;
			source.loop = false; source.spatialBlend = 0f; source.panStereo = 0f; source.dopplerLevel = 0f; source.bypassReverbZones = true;
		}

		internal IEnumerator LoadCustom() {
			string path = Path.Combine(Path.GetDirectoryName(plugin.Info.Location), "poweroff.wav");
			if (!File.Exists(path)) yield break;
			using var request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.WAV);
			yield return request.SendWebRequest();
			// On failure custom stays null, so Play falls back to the breaker-box sound.
			if (request.result == UnityWebRequest.Result.Success) custom = DownloadHandlerAudioClip.GetContent(request);
			else plugin.Warn("Power-off sound skipped: " + request.error);
		}

		internal void Prepare() {
			if (vanilla || Time.unscaledTime < nextSearch) return;
			nextSearch = Time.unscaledTime + 1f;
			var box = UnityEngine.Object.FindObjectOfType<BreakerBox>();
			if (box) vanilla = box.switchPowerSFX;
		}

		internal void ResetCache() { vanilla = null; nextSearch = 0f; }
		internal void Play() => Play(custom ? custom : vanilla);
		/// <summary>
		/// Plays only the chosen clip with no fallback, so nothing sounds if that clip is missing.
		/// </summary>
		internal void Preview() => Play(previewCustom ? custom : vanilla);
		internal void CyclePreview() { previewCustom = !previewCustom; plugin.Log("Power-off preview: " + Status); }
		internal void Stop() => source.Stop();
		/// <summary>
		/// Only the loaded custom clip is destroyed; the breaker-box clip belongs to the scene.
		/// </summary>
		internal void Dispose() { source.Stop(); if (custom) UnityEngine.Object.Destroy(custom); UnityEngine.Object.Destroy(source); }
		private void Play(AudioClip clip) { if (clip && plugin.Options.Sound.Value) source.PlayOneShot(clip, Settings.Safe(plugin.Options.Volume.Value, 0.8f, 0f, 1f)); }
	}

}
