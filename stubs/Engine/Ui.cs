// Stand-in for the engine's audio, immediate-mode GUI, screen and input (UnityEngine): nothing
// is heard or drawn; sources, labels and key presses are kept so they can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
	public class AudioClip : Object
	{
		float[] data;
		public int samples { get; private set; }
		public int channels { get; private set; }
		public int frequency { get; private set; }
		public float length => frequency > 0 ? (float)samples / frequency : 0;
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
			new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
		public bool SetData(float[] samples, int offsetSamples)
		{
			System.Array.Copy(samples, 0, data, offsetSamples * channels, System.Math.Min(samples.Length, data.Length - offsetSamples * channels));
			return true;
		}
	}

	public enum AudioRolloffMode { Logarithmic, Linear, Custom }

	public class AudioSource : Behaviour
	{
		float until;
		public AudioClip clip { get; set; }
		public float pitch { get; set; } = 1;
		public float volume { get; set; } = 1;
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1;
		public float maxDistance { get; set; } = 500;
		public bool playOnAwake { get; set; } = true;
		public AudioRolloffMode rolloffMode { get; set; }
		/// <summary>Every clip played on this source, in order.</summary>
		public readonly List<AudioClip> Played = new List<AudioClip>();
		public bool isPlaying => Time.time < until;
		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
			if (!clip) return;
			Played.Add(clip);
			// volumeScale is ignored. The source reports playing until the longest clip ends at
			// its pitch, so a 2 s clip at pitch 0.5 keeps it playing for 4 s.
			until = Mathf.Max(until, Time.time + clip.length / Mathf.Max(.01f, Mathf.Abs(pitch)));
		}
		public void Stop() => until = 0;
	}

	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
	public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

	public class GUIStyle
	{
		public GUIStyle() { }
		public GUIStyle(GUIStyle other) { alignment = other.alignment; fontStyle = other.fontStyle; fontSize = other.fontSize; wordWrap = other.wordWrap; }
		public TextAnchor alignment { get; set; }
		public FontStyle fontStyle { get; set; }
		public int fontSize { get; set; }
		public bool wordWrap { get; set; }
	}

	public class GUISkin { public GUIStyle label { get; } = new GUIStyle(); }

	public enum EventType { MouseDown, MouseUp, KeyDown = 4, KeyUp, Repaint = 7, Layout }
	public class Event { public EventType type { get; set; } = EventType.Repaint; public static Event current { get; } = new Event(); }

	public static class GUI
	{
		public static Color color { get; set; } = Color.white;
		public static GUISkin skin { get; } = new GUISkin();
		/// <summary>The text of every label and box drawn in the current frame.</summary>
		public static readonly List<string> Drawn = new List<string>();
		/// <summary>How many textures were drawn in the current frame.</summary>
		public static int Textures { get; private set; }
		internal static void BeginFrame() { Drawn.Clear(); Textures = 0; color = Color.white; Event.current.type = EventType.Repaint; }
		public static void Label(Rect position, string text, GUIStyle style) => Drawn.Add(text);
		public static void Box(Rect position, string text) => Drawn.Add(text);
		public static void DrawTexture(Rect position, Texture image) => Textures++;
		public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) => Textures++;
	}

	public static class Screen
	{
		public static int width { get; set; } = 1920;
		public static int height { get; set; } = 1080;
	}

	public class Canvas : Behaviour { public float scaleFactor { get; set; } = 1; }

	public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

	public static class Input
	{
		/// <summary>Keys pressed down this frame; cleared after each frame.</summary>
		public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
		public static bool GetKeyDown(KeyCode key) => Pressed.Contains(key);
	}
}
