// Stand-in for Lethal Company (its players, round and facility), DunGen and Dissonance: only what Silence reads and calls.
// World.Build lays out a round as the game has it once the ship has landed.
using System;
using System.Collections.Generic;
using DunGen;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff {
	public sealed class PlayerControllerB : NetworkBehaviour {
		public bool isPlayerControlled, isPlayerDead, isInsideFactory, isInHangarShipRoom, isClimbingLadder, isFallingFromJump,
			disableMoveInput, isTypingChat;
		public Vector2 moveInputVector;
		public CharacterController thisController = null!;
		private bool isJumping;
		private float jumpTimeLeft;

		private void Update() {
			if (isJumping && (jumpTimeLeft -= Time.deltaTime) <= 0f) { isJumping = false; thisController.isGrounded = true; }
			// Movement in this stub is a flat 4.6 units a second along the input, with no
			// collision or gravity, unlike the game's character controller.
			if (isPlayerControlled && !isPlayerDead && !disableMoveInput)
				transform.position += new Vector3(moveInputVector.x, 0f, moveInputVector.y) * (4.6f * Time.deltaTime);
		}

		// The jump input: the player leaves the ground for about half a second.
		private void Jump_performed() {
			// This stub takes no argument, unlike the game's input callback, which receives an
			// input context.
			if (isJumping || isPlayerDead || !thisController.isGrounded) return;
			isJumping = true; jumpTimeLeft = 0.5f; thisController.isGrounded = false;
		}

		public void KillPlayer(Vector3 bodyVelocity, bool spawnBody, CauseOfDeath causeOfDeath, int deathAnimation, Vector3 positionOffset, bool setOverrideDropItems) {
			// In this stub the call only sets the dead flag and writes a console line. The game's
			// KillPlayer also spawns the body, drops the held items and sends the death over the
			// network.
			isPlayerDead = true;
			Console.WriteLine($"[Game] {name} killed: cause={causeOfDeath}, deathAnimation={deathAnimation}, spawnBody={spawnBody}");
		}
	}
}

public enum CauseOfDeath { Unknown }
public sealed class GrabbableObject : NetworkBehaviour { }
public sealed class EnemyAI : NetworkBehaviour { }
public sealed class BreakerBox : NetworkBehaviour { public AudioClip switchPowerSFX = null!; }

public sealed class StartOfRound : NetworkBehaviour {
	public static StartOfRound Instance = null!;
	public bool shipHasLanded, inShipPhase = true;
	public PlayerControllerB[] allPlayerScripts = Array.Empty<PlayerControllerB>();
	public DissonanceComms voiceChatModule = null!;
	public List<GameObject> playerRagdolls = new();
}

public sealed class GameNetworkManager : MonoBehaviour {
	public static GameNetworkManager Instance = null!;
	public PlayerControllerB localPlayerController = null!;
}

public sealed class RoundManager : NetworkBehaviour {
	public static RoundManager Instance = null!;
	public RuntimeDungeon dungeonGenerator = null!;
	public bool dungeonIsGenerating, dungeonCompletedGenerating;
	public List<Light> allPoweredLights = new();
	public List<Animator> allPoweredLightsAnimators = new();
}

namespace DunGen {
	public sealed class RuntimeDungeon : MonoBehaviour { public DungeonGenerator Generator = new(); }
	public sealed class DungeonGenerator { public Dungeon? CurrentDungeon; }
	public sealed class Dungeon : MonoBehaviour { public List<Tile> AllTiles = new(); }
	public sealed class Tile : MonoBehaviour { }
}

namespace Dissonance {
	public sealed class VoicePlayerState { public string Name = ""; public bool IsSpeaking; public float Amplitude; }

	public sealed class DissonanceComms : MonoBehaviour {
		public string LocalPlayerName = "";
		public List<VoicePlayerState> Players = new();
		public VoicePlayerState? FindPlayer(string playerId) => Players.Find(player => player.Name == playerId);
	}
}

namespace Stubs {
	public sealed class World {
		public GameObject Root = new("Environment");
		public NetworkManager Network = null!;
		public StartOfRound Round = null!;
		public PlayerControllerB Local = null!;
		public VoicePlayerState Voice = new() { Name = "Player0" };
		public List<Light> Interior = new(), Untouched = new();

		public static World Build() {
			var world = new World();
			var root = world.Root.transform;
			world.Network = Add<NetworkManager>("NetworkManager", root);
			var round = RoundManager.Instance = Add<RoundManager>("RoundManager", root);
			round.dungeonGenerator = Add<RuntimeDungeon>("DungeonGenerator", root);
			var dungeon = round.dungeonGenerator.Generator.CurrentDungeon = Add<Dungeon>("Level1Facility", root);
			round.dungeonCompletedGenerating = true;
			for (int i = 0; i < 3; i++) {
				dungeon.AllTiles.Add(Add<Tile>("Tile" + i, dungeon.transform));
				world.Interior.Add(Add<Light>("CeilingLight", dungeon.AllTiles[i].transform));
			}
			round.allPoweredLights.Add(Add<Light>("PoweredLight", dungeon.transform));
			round.allPoweredLightsAnimators.Add(Add<Animator>("LightAnimator", dungeon.transform));
			world.Interior.Add(round.allPoweredLights[0]);
			world.Interior.Add(Add<Light>("AnimatedLight", round.allPoweredLightsAnimators[0].transform));
			var tile = dungeon.AllTiles[0].transform;
			world.Untouched.Add(Add<GrabbableObject>("Flashlight", tile).gameObject.AddComponent<Light>());
			world.Untouched.Add(Add<EnemyAI>("Enemy", tile).gameObject.AddComponent<Light>());
			world.Untouched.Add(Add<Light>("Sun", tile));
			world.Untouched[2].type = LightType.Directional;
			Add<BreakerBox>("BreakerBox", dungeon.transform).switchPowerSFX = AudioClip.Create("SwitchPower", 4410, 1, 44100, false);

			var start = world.Round = StartOfRound.Instance = Add<StartOfRound>("StartOfRound", root);
			start.shipHasLanded = true; start.inShipPhase = false;
			start.voiceChatModule = Add<DissonanceComms>("DissonanceSetup", root);
			start.voiceChatModule.LocalPlayerName = world.Voice.Name;
			start.voiceChatModule.Players.Add(world.Voice);
			start.allPlayerScripts = new[] { world.Local = Player("Player0", root), Player("Player1", root) };
			world.Local.IsOwner = true;
			start.playerRagdolls.Add(Child("PlayerRagdoll", root));
			start.playerRagdolls.Add(Child("PlayerRagdollHeadBurst", root));
			(GameNetworkManager.Instance = Add<GameNetworkManager>("GameNetworkManager", root)).localPlayerController = world.Local;
			return world;
		}

		private static PlayerControllerB Player(string name, Transform root) {
			var player = Add<PlayerControllerB>(name, root);
			player.thisController = player.gameObject.AddComponent<CharacterController>();
			player.isPlayerControlled = true;
			return player;
		}

		private static T Add<T>(string name, Transform parent) where T : Component, new() => Child(name, parent).AddComponent<T>();

		private static GameObject Child(string name, Transform parent) {
			var gameObject = new GameObject(name);
			gameObject.transform.parent = parent;
			return gameObject;
		}
	}
}
