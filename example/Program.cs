// The host: does the engine's part for the ad screens. It builds the ad scene as level 0 with
// the component named by the first argument, starts the stand-in ad server, and runs the player
// loop at about 60 frames a second while it reads commands from standard input.
using System.Collections.Concurrent;
using System.Reflection;
using UnityEngine;

public static class Program {
	public static void Main(string[] args) {
		using var server = AdServer.Start();
		Environment.SetEnvironmentVariable("http_proxy", server.Urls.First());
		Play(args, Console.In);
	}

	// args: the component, then name=value settings: platform=, screen=WIDTHxHEIGHT and any
	// public field of the component. Commands: tap X Y, back, pause, resume, load N, wait S.
	public static void Play(string[] args, TextReader input) {
		Type type = typeof(GlobalVariables).Assembly.GetType(args[0]) ?? throw new ArgumentException("No component " + args[0]);
		Dictionary<string, string> settings = args.Skip(1).Select(a => a.Split('=', 2)).ToDictionary(s => s[0], s => s[1]);
		Application.platform = Enum.Parse<RuntimePlatform>(settings.GetValueOrDefault("platform", "LinuxEditor"));
		string[] screen = settings.GetValueOrDefault("screen", "640x1136").Split('x');
		Screen.width = int.Parse(screen[0]);
		Screen.height = int.Parse(screen[1]);
		Player.Boot(level => level == 0 ? new[] { AdScene(type, settings) } : new GameObject[0]);

		BlockingCollection<string> commands = new BlockingCollection<string>();
		Task.Run(() => {
			for (string line; (line = input.ReadLine()) != null;) commands.Add(line);
			commands.CompleteAdding();
		});
		float waitUntil = 0;
		while (!Player.quit) {
			if (Time.realtimeSinceStartup >= waitUntil) {
				if (commands.TryTake(out string command)) {
					string[] words = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
					switch (words.FirstOrDefault()) {
						case "tap": Player.Tap(float.Parse(words[1]), float.Parse(words[2])); break;
						case "back": Player.KeyUp(KeyCode.Escape); break;
						case "pause": Player.Pause(true); break;
						case "resume": Player.Pause(false); break;
						case "load": Application.LoadLevelAsync(int.Parse(words[1])); break;
						case "wait": waitUntil = Time.realtimeSinceStartup + float.Parse(words[1]); break;
						default: Console.WriteLine("unknown command: " + command); break;
					}
				} else if (commands.IsCompleted) {
					break;
				}
			}
			Player.Frame();
			Thread.Sleep(16);
		}
	}

	// One object with the component, set as the inspector would, with the GlobalVariables
	// prefab and a blank loading image.
	private static GameObject AdScene(Type type, Dictionary<string, string> settings) {
		GameObject prefab = new GameObject("GlobalVariables"), adScreen = new GameObject("Ad screen");
		prefab.AddComponent(typeof(GlobalVariables));
		Component component = adScreen.AddComponent(type);
		foreach (var setting in settings)
			if (type.GetField(setting.Key) is FieldInfo field)
				field.SetValue(component, Convert.ChangeType(setting.Value, field.FieldType));
		type.GetField("GlobalVariables")?.SetValue(component, prefab);
		type.GetField("loadingImage").SetValue(component, new Texture2D(256, 256, TextureFormat.RGB24, false) { name = "loading image" });
		return adScreen;
	}
}
