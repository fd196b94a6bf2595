// The start: loads Silence as BepInEx does and plays the game's part on the stand-ins in stubs/, as host or client.
// Commands come on standard input, one a line (see the README).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using GameNetcodeStuff;
using HarmonyLib;
using Silence;
using Stubs;
using UnityEngine;
using UnityEngine.InputSystem;

// The program runs as host only when the first argument is exactly "host". With no arguments, or
// with anything other than "host" or "client", it prints the usage line and exits with code 1.
bool host = args.FirstOrDefault() == "host";
if (!host && args.FirstOrDefault() != "client") {
	Console.WriteLine("Usage: dotnet run --project example -- host|client [port]");
	return 1;
}
var pluginObject = new GameObject("Silence");
pluginObject.AddComponent<Plugin>();
var world = World.Build();
// now holds the loop clock in seconds as of the last frame. resume is the time before which queued
// commands are held back, and only "wait" moves it.
double now = 0, resume = 0;
Apply("takeoff");
int port = args.Length > 1 ? int.Parse(args[1]) : 7777;
if (host) world.Network.StartHost(port); else world.Network.StartClient(port);

// A background thread reads standard input into this queue, so the frame loop never blocks on the
// console. CompleteAdding at end of input lets the loop see that nothing more will come.
var commands = new BlockingCollection<string>();
new Thread(() => {
	for (string? line; (line = Console.ReadLine()) != null;) commands.Add(line);
	commands.CompleteAdding();
}) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
bool running = true;
// The loop ends on "quit", or once input has closed, every queued line has run and any pending
// wait has run out.
while (running && !(commands.IsCompleted && now >= resume)) {
	Thread.Sleep(20);
	double elapsed = clock.Elapsed.TotalSeconds;
	// Each frame's delta is the real time since the previous frame: the 20 ms sleep plus the cost
	// of the frame itself.
	Engine.Frame((float)(elapsed - now));
	now = elapsed;
	while (running && now >= resume && commands.TryTake(out var line)) running = Apply(line);
}
UnityEngine.Object.Destroy(pluginObject);
UnityEngine.Object.Destroy(world.Root);
return 0;

bool Apply(string line) {
	string[] word = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	// Numbers are parsed with the invariant culture, so "0.5" reads the same in every locale.
	float Number(int index) => float.Parse(word[index], CultureInfo.InvariantCulture);
	try {
		switch (word.FirstOrDefault()) {
			case "land": world.Round.shipHasLanded = true; world.Round.inShipPhase = false; break;
			case "takeoff": world.Round.shipHasLanded = false; world.Round.inShipPhase = true; break;
			case "enter": world.Local.isInsideFactory = true; break;
			case "exit": world.Local.isInsideFactory = false; break;
			case "walk": world.Local.moveInputVector = new Vector2(Number(1), Number(2)); break;
			// Jump_performed is private, so it is found by reflection and called with no
			// arguments.
			case "jump": AccessTools.Method(typeof(PlayerControllerB), "Jump_performed").Invoke(world.Local, null); break;
			// "say 0" sets the amplitude to zero and stops speaking; any positive amplitude starts
			// it.
			case "say": world.Voice.IsSpeaking = (world.Voice.Amplitude = Number(1)) > 0; break;
			case "key": Keyboard.current[Enum.Parse<Key>(word[1], true)].Press(); break;
			case "wait": resume = now + Number(1); break;
			case "quit": return false;
			case null: break;
			default: Console.WriteLine("Unknown command: " + line); break;
		}
	} catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentException) {
		Console.WriteLine($"Cannot apply '{line}': {exception.Message}");
	}
	return true;
}
