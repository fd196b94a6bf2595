// Stand-in for the Unity engine (UnityEngine, its input system, web requests and Unity.Collections): only the members that
// Silence, its start and its tests call. Engine.Frame runs one frame of the game loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace Stubs {
	public static class Engine {
		// Advances Time by delta, calls Update and then LateUpdate on every enabled behaviour, and clears the keys pressed.
		public static void Frame(float delta) {
			Time.deltaTime = delta;
			Time.timeAsDouble += delta;
			Time.unscaledTime = (float)Time.timeAsDouble;
			Send("Update");
			Send("LateUpdate");
			Keyboard.current.Clear();
		}

		private static void Send(string message) {
			foreach (var behaviour in UnityEngine.Object.Live.OfType<Behaviour>().ToArray())
				if (behaviour && behaviour.enabled) UnityEngine.Object.Message(behaviour, message);
		}
	}
}

namespace UnityEngine {
	public class Object {
		internal static readonly List<Object> Live = new();
		private bool destroyed;
		public string name { get; set; } = "";

		public static implicit operator bool(Object? obj) => obj is not null && !obj.destroyed;
		public static bool operator ==(Object? a, Object? b) => a ? ReferenceEquals(a, b) : !b;
		public static bool operator !=(Object? a, Object? b) => !(a == b);
		public override bool Equals(object? other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();

		public static T FindObjectOfType<T>() where T : Object => Live.OfType<T>().FirstOrDefault(o => o);

		/// <summary>
		/// Destruction happens at once here, OnDestroy included, while Unity defers Object.Destroy
		/// to the end of the current frame.
		/// </summary>
		public static void Destroy(Object obj) {
			if (!obj) return;
			if (obj is GameObject gameObject) {
				foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
				foreach (var component in gameObject.components.ToArray()) Destroy(component);
			}
			if (obj is Behaviour behaviour) behaviour.enabled = false;
			if (obj is Component c) c.gameObject.components.Remove(c);
			Message(obj, "OnDestroy");
			obj.destroyed = true;
			Live.Remove(obj);
		}

		internal static void Message(object target, string name) =>
			target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
	}

	public sealed class GameObject : Object {
		internal readonly List<Component> components = new();
		public Transform transform { get; }
		public Scene scene => new Scene { isLoaded = this };
		public bool activeInHierarchy => this;

		public GameObject(string name = "GameObject") {
			this.name = name;
			transform = new Transform { gameObject = this, name = name };
		}

		public T AddComponent<T>() where T : Component, new() {
			var component = new T { gameObject = this, name = name };
			components.Add(component);
			Live.Add(component);
			// Only Awake is sent. Unity would also call OnEnable and, before the first Update,
			// Start, which this stub never calls.
			if (component is MonoBehaviour) Message(component, "Awake");
			return component;
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; } = null!;
		public Transform transform => gameObject.transform;

		public T GetComponentInParent<T>() where T : class {
			for (var t = transform; t != null; t = t.parent)
				foreach (var component in t.gameObject.components)
					if (component is T found) return found;
			return null!;
		}

		public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) {
			result.AddRange(gameObject.components.OfType<T>());
			foreach (var child in transform.children) child.GetComponentsInChildren(includeInactive, result);
		}
	}

	public sealed class Transform : Component {
		internal readonly List<Transform> children = new();
		private Transform? parentTransform;
		/// <summary>
		/// Position is a plain stored value, so moving the parent does not move its children. In
		/// Unity, position is the world position and follows the parent chain.
		/// </summary>
		public Vector3 position { get; set; }

		public Transform? parent {
			get => parentTransform;
			set { parentTransform?.children.Remove(this); parentTransform = value; value?.children.Add(this); }
		}

		public bool IsChildOf(Transform other) {
			for (var t = this; t != null; t = t.parent) if (t == other) return true;
			return false;
		}
	}

	public class Behaviour : Component {
		private bool isEnabled = true;
		public bool enabled {
			get => isEnabled;
			// Disabling sends OnDisable, but enabling again sends no OnEnable, unlike Unity.
			set { if (isEnabled && !value) Message(this, "OnDisable"); isEnabled = value; }
		}
	}

	/// <summary>
	/// Yielded values that are not IEnumerator, such as null or wait objects, cause no wait here,
	/// unlike Unity, where they delay the next step.
	/// </summary>
	public class MonoBehaviour : Behaviour {
		// Runs the coroutine through at once, nested coroutines included.
		public void StartCoroutine(IEnumerator routine) {
			while (routine.MoveNext()) if (routine.Current is IEnumerator inner) StartCoroutine(inner);
		}
	}

	public enum LightType { Spot, Directional, Point }
	public enum LightmapBakeType { Realtime, Baked, Mixed }
	public struct LightBakingOutput { public LightmapBakeType lightmapBakeType; }

	public sealed class Light : Behaviour {
		public LightType type = LightType.Point;
		public float intensity = 1f;
		public int cullingMask = -1;
		public LightBakingOutput bakingOutput;
	}

	public sealed class Animator : Behaviour { }
	public sealed class Canvas : Behaviour { }
	public sealed class ParticleSystem : Component { }
	public sealed class CharacterController : Component { public bool isGrounded = true; }

	public sealed class AudioSource : Behaviour {
		public bool playOnAwake = true, loop, bypassReverbZones;
		public float spatialBlend, panStereo, dopplerLevel = 1f;

		/// <summary>
		/// PlayOneShot only prints a console line, and Stop does nothing; no sound is played.
		/// </summary>
		public void PlayOneShot(AudioClip clip, float volumeScale) =>
			Console.WriteLine(FormattableString.Invariant($"[Audio] {gameObject.name} plays '{clip.name}' at volume {volumeScale:F2}"));

		public void Stop() { }
	}

	public enum AudioType { WAV, OGGVORBIS }

	public sealed class AudioClip : Object {
		private float[] data = Array.Empty<float>();
		public int samples, channels, frequency;
		public float length => (float)samples / frequency;

		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

		public bool GetData(float[] buffer, int offsetSamples) => Copy(data, offsetSamples * channels, buffer, 0);
		public bool SetData(float[] buffer, int offsetSamples) => Copy(buffer, 0, data, offsetSamples * channels);

		private static bool Copy(float[] from, int fromIndex, float[] to, int toIndex) {
			Array.Copy(from, fromIndex, to, toIndex, Math.Min(from.Length - fromIndex, to.Length - toIndex));
			return true;
		}
	}

	public static class Time {
		public static float unscaledTime { get; internal set; }
		public static double timeAsDouble { get; internal set; }
		public static float deltaTime { get; internal set; }
	}

	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public float sqrMagnitude => x * x + y * y;
		public float magnitude => MathF.Sqrt(sqrMagnitude);
		public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 zero => default;
		public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
		public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
	}
}

namespace UnityEngine.SceneManagement {
	public struct Scene { public bool isLoaded; }
}

namespace UnityEngine.InputSystem {
	public enum Key { F6, F7, F8, F9, F10, F11, F12 }

	public sealed class KeyControl {
		public bool wasPressedThisFrame { get; private set; }
		// Presses the key for the next frame.
		public void Press() => wasPressedThisFrame = true;
		internal void Release() => wasPressedThisFrame = false;
	}

	public sealed class Keyboard {
		private readonly KeyControl[] keys = Enumerable.Range(0, 7).Select(_ => new KeyControl()).ToArray();
		public static Keyboard current { get; } = new();
		public KeyControl this[Key key] => keys[(int)key];
		public KeyControl f6Key => this[Key.F6];
		public KeyControl f7Key => this[Key.F7];
		public KeyControl f8Key => this[Key.F8];
		public KeyControl f9Key => this[Key.F9];
		public KeyControl f10Key => this[Key.F10];
		public KeyControl f11Key => this[Key.F11];
		public KeyControl f12Key => this[Key.F12];
		internal void Clear() { foreach (var key in keys) key.Release(); }
	}
}

namespace UnityEngine.Networking {
	public sealed class UnityWebRequest : IDisposable {
		public enum Result { InProgress, Success, DataProcessingError }
		internal string uri = "";
		internal AudioClip? clip;
		public Result result { get; private set; }
		public string? error { get; private set; }

		// Reads the file and decodes a 16-bit PCM WAV of any channel count; anything else fails with an error text.
		public UnityWebRequest SendWebRequest() {
			// The request is finished before SendWebRequest returns, and it returns the request
			// itself. Unity's SendWebRequest returns an operation that completes over later
			// frames.
			try {
				using var reader = new BinaryReader(File.OpenRead(new Uri(uri).LocalPath), Encoding.ASCII);
				if (new string(reader.ReadChars(12)).Remove(4, 4) != "RIFFWAVE") throw new InvalidDataException("Not a WAV file");
				int channels = 0, frequency = 0;
				while (clip == null) {
					string chunk = new(reader.ReadChars(4));
					byte[] body = reader.ReadBytes(reader.ReadInt32());
					if (chunk == "fmt ") {
						channels = BitConverter.ToInt16(body, 2); frequency = BitConverter.ToInt32(body, 4);
						if (BitConverter.ToInt16(body, 0) != 1 || BitConverter.ToInt16(body, 14) != 16 || channels < 1)
							throw new InvalidDataException("Only 16-bit PCM WAV is supported");
					} else if (chunk == "data" && channels > 0) {
						var samples = new float[body.Length / 2];
						for (int i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(body, i * 2) / 32768f;
						(clip = AudioClip.Create(Path.GetFileName(uri), samples.Length / channels, channels, frequency, false)).SetData(samples, 0);
					}
				}
				result = Result.Success;
			} catch (Exception exception) when (exception is IOException or ArgumentException or UnauthorizedAccessException) {
				result = Result.DataProcessingError; error = exception.Message;
			}
			return this;
		}

		public void Dispose() { }
	}

	public static class UnityWebRequestMultimedia {
		/// <summary>
		/// audioType is ignored and every file is decoded as WAV, so an OGG file fails here though
		/// Unity would decode it.
		/// </summary>
		public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new() { uri = uri };
	}

	public static class DownloadHandlerAudioClip {
		public static AudioClip GetContent(UnityWebRequest request) => request.clip!;
	}
}

namespace Unity.Collections {
	public enum Allocator { Temp }
}
