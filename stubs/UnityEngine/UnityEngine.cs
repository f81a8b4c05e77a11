// Stand-in for the Unity engine: only the members that the ad screens call, plus the Player
// class through which a host plays a scene. It is not a renderer: it prints what a player would
// see, i.e. levels loaded, URLs opened, quitting and each change of what is drawn.
using System.Collections;
using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace UnityEngine {
	public enum RuntimePlatform { OSXEditor, OSXPlayer, WindowsPlayer, WindowsEditor, IPhonePlayer, Android, LinuxPlayer, LinuxEditor }
	public enum KeyCode { None, Escape }
	public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
	public enum TextureFormat { RGB24 = 3 }

	public class Object {
		public string name = "";

		/// <summary>
		/// Unity's bool conversion also gives false for an object that has been destroyed, but in
		/// this stub only a null reference gives false.
		/// </summary>
		public static implicit operator bool(Object exists) => exists is not null;

		// Only GameObjects are instantiated here: the copy gets a copy of each component.
		public static Object Instantiate(Object original) {
			GameObject source = (GameObject)original, copy = new GameObject(source.name + "(Clone)");
			foreach (Component component in source.components) copy.Attach(component.Copy());
			Player.Add(copy);
			return copy;
		}

		/// <summary>
		/// Unity also accepts a component and keeps its GameObject; in this stub, a component
		/// throws InvalidCastException on the cast.
		/// </summary>
		public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keep = true;
	}

	public class GameObject : Object {
		internal readonly List<Component> components = new();
		internal bool keep;

		public GameObject(string name) { this.name = name; }

		public static GameObject Find(string name) => Player.objects.Find(o => o.name == name);

		public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

		// As the inspector leaves them, public string fields start out empty, not null.
		public Component AddComponent(Type type) {
			// Unity calls Awake during AddComponent on an active object. In this stub,
			// AddComponent never calls Awake: it runs only once Player.Add takes the object into
			// the scene.
			Component component = (Component)Activator.CreateInstance(type);
			foreach (FieldInfo field in type.GetFields())
				if (field.FieldType == typeof(string) && field.GetValue(component) == null) field.SetValue(component, "");
			return Attach(component);
		}

		internal Component Attach(Component component) {
			component.gameObject = this;
			components.Add(component);
			return component;
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }

		public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

		internal Component Copy() => (Component)MemberwiseClone();
	}

	public class MonoBehaviour : Component {
		private bool isEnabled = true;
		internal bool started;

		public bool enabled {
			get => isEnabled;
			set {
				if (value != isEnabled) Console.WriteLine(GetType().Name + (value ? " enabled" : " disabled"));
				isEnabled = value;
			}
		}

		// Runs the routine to its first yield at once; the player resumes it each frame.
		public void StartCoroutine(IEnumerator routine) {
			if (Player.Step(routine)) Player.routines.Add((this, routine));
		}
	}

	/// <summary>
	/// In this stub, the yielded value is ignored. Every routine is stepped once a frame, after
	/// Update and before OnGUI. Unity instead resumes a routine that yields WaitForEndOfFrame after
	/// the frame is rendered, and honours other yield instructions.
	/// </summary>
	public class WaitForEndOfFrame { }

	/// <summary>
	/// Not part of Unity: the player loop that the host drives. Scene n is built by the host's
	/// function; objects marked DontDestroyOnLoad outlive a level change.
	/// </summary>
	public static class Player {
		internal static readonly List<GameObject> objects = new();
		internal static readonly List<(MonoBehaviour owner, IEnumerator routine)> routines = new();
		internal static readonly List<string> drawn = new();
		internal static Vector2? tap;
		internal static KeyCode keyUp;
		internal static int? levelToLoad;
		private static Func<int, GameObject[]> buildScene;
		private static readonly Stopwatch clock = new();
		private static string shown;
		public static bool quit { get; internal set; }

		public static void Boot(Func<int, GameObject[]> scenes) {
			objects.Clear();
			routines.Clear();
			buildScene = scenes;
			quit = false;
			shown = "nothing";
			clock.Restart();
			Time.realtimeSinceStartup = 0;
			LoadLevel(0);
		}

		public static void Tap(float x, float y) => tap = new Vector2(x, y);

		public static void KeyUp(KeyCode key) => keyUp = key;

		public static void Pause(bool isPaused) {
			foreach (MonoBehaviour behaviour in Behaviours()) Call(behaviour, "OnApplicationPause", isPaused);
		}

		public static void Frame() {
			float now = (float)clock.Elapsed.TotalSeconds;
			Time.deltaTime = now - Time.realtimeSinceStartup;
			Time.realtimeSinceStartup = now;
			foreach (MonoBehaviour behaviour in Behaviours().Where(b => b.enabled && !b.started)) {
				behaviour.started = true;
				Call(behaviour, "Start");
			}
			foreach (MonoBehaviour behaviour in Behaviours().Where(b => b.enabled)) Call(behaviour, "Update");
			foreach (var running in routines.ToArray())
				if (!Step(running.routine)) routines.Remove(running);
			drawn.Clear();
			foreach (MonoBehaviour behaviour in Behaviours().Where(b => b.enabled)) Call(behaviour, "OnGUI");
			string nowShown = drawn.Count == 0 ? "nothing" : string.Join("; ", drawn);
			if (nowShown != shown) Console.WriteLine("shows " + nowShown);
			shown = nowShown;
			tap = null;
			keyUp = KeyCode.None;
			if (levelToLoad is int level) {
				levelToLoad = null;
				LoadLevel(level);
			}
		}

		internal static void Add(GameObject gameObject) {
			objects.Add(gameObject);
			foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>()) Call(behaviour, "Awake");
		}

		internal static bool Step(IEnumerator routine) {
			try {
				return routine.MoveNext();
			} catch (Exception e) {
				Console.WriteLine("exception: " + e);
				return false;
			}
		}

		private static void LoadLevel(int level) {
			objects.RemoveAll(o => !o.keep);
			routines.RemoveAll(r => !objects.Contains(r.owner.gameObject));
			Console.WriteLine("level " + level + " loaded");
			foreach (GameObject gameObject in buildScene(level)) Add(gameObject);
		}

		private static List<MonoBehaviour> Behaviours() => objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();

		private static void Call(MonoBehaviour behaviour, string method, params object[] args) {
			try {
				behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, args);
			} catch (TargetInvocationException e) {
				Console.WriteLine("exception: " + e.InnerException);
			}
		}
	}

	public static class Application {
		public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxEditor;

		public static void LoadLevelAsync(int index) => Player.levelToLoad = index;

		public static void OpenURL(string url) => Console.WriteLine("opens " + url);

		public static void Quit() {
			Console.WriteLine("quits");
			Player.quit = true;
		}
	}

	public static class Debug {
		public static void Log(object message) => Console.WriteLine(message);

		public static void LogWarning(object message) => Console.WriteLine("warning: " + message);
	}

	public static class Screen {
		public static int width { get; set; }
		public static int height { get; set; }
	}

	public static class Time {
		public static float deltaTime { get; internal set; }
		public static float realtimeSinceStartup { get; internal set; }
	}

	public static class Input {
		public static bool GetKeyUp(KeyCode key) => Player.keyUp == key;
	}

	public struct Vector2 {
		public float x, y;

		public Vector2(float x, float y) { this.x = x; this.y = y; }
	}

	public struct Color {
		public float r, g, b, a;

		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}

	public struct Matrix4x4 { }

	public struct Rect {
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

		public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;

		public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}, {height:0.#})";
	}

	public class Texture2D : Object {
		public int width, height;

		public Texture2D(int width, int height, TextureFormat format, bool mipmap) { this.width = width; this.height = height; }

		// Takes the size from a PNG's header; the pixels are not kept.
		public bool LoadImage(byte[] data) {
			// Unity's LoadImage also decodes JPG data and keeps the pixels. In this stub, anything
			// without a PNG IHDR header at byte 12 gives false.
			if (data.Length < 24 || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
			width = (data[18] << 8) | data[19];
			height = (data[22] << 8) | data[23];
			return true;
		}
	}

	public static class GUI {
		public static Color color { get; set; }
		public static Matrix4x4 matrix { get; set; }

		public static void DrawTexture(Rect position, Texture2D image) =>
			Player.drawn.Add($"{(image.name == "" ? "image" : image.name)} {image.width}x{image.height} in {position}");

		public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode, bool alphaBlend) => DrawTexture(position, image);

		// A tap inside the button's rect clicks it; the first button hit takes the tap.
		public static bool Button(Rect position, string text) {
			if (Player.tap is not Vector2 point || !position.Contains(point)) return false;
			Player.tap = null;
			return true;
		}
	}

	public static class GUIUtility {
		// Nothing is rendered, so the turn of the loading image is not shown.
		public static void RotateAroundPivot(float angle, Vector2 pivotPoint) { }
	}

	public static class PlayerPrefs {
		private static readonly string file = Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt");

		public static string GetString(string key) => Load().GetValueOrDefault(key, "");

		public static void SetString(string key, string value) {
			Dictionary<string, string> prefs = Load();
			prefs[key] = value;
			File.WriteAllLines(file, prefs.Select(p => p.Key + "\t" + p.Value));
		}

		private static Dictionary<string, string> Load() =>
			File.Exists(file) ? File.ReadAllLines(file).Select(l => l.Split('\t')).ToDictionary(p => p[0], p => p[1]) : new();
	}

	public class WWWForm {
		private readonly List<string> fields = new();

		public void AddField(string fieldName, string value) => fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value));

		// The fields, url-encoded, as the body of a POST.
		public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields));
	}
}
