// Stand-in for the engine's renderer (UnityEngine rendering types and UnityEngine.Rendering):
// nothing is drawn; shaders, materials, meshes, textures, lights and particle systems hold the
// values set on them so the plug-in's code runs headless.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
	public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Metal = 16, Vulkan = 21 }
	public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
	public static class SystemInfo
	{
		/// <summary>Null when headless; the example and the tests may set another device.</summary>
		public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null;
	}

	public class Shader : Object
	{
		public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
		/// <summary>
		/// Any name returns a new shader, whereas Unity returns null for a shader it cannot find.
		/// </summary>
		public static Shader Find(string name) => new Shader { name = name };
	}

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

	public class Texture2D : Texture
	{
		Color[] pixels;
		static Texture2D white;
		public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear = false) => Resize(width, height);
		internal void Resize(int w, int h) { width = w; height = h; pixels = new Color[w * h]; }
		public static Texture2D whiteTexture { get { if (!white) { white = new Texture2D(4, 4, TextureFormat.RGBA32, false); for (int i = 0; i < 16; i++) white.pixels[i] = Color.white; } return white; } }
		public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
		public Color GetPixel(int x, int y) => pixels[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
		public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
	}

	public static class ImageConversion
	{
		/// <summary>Accepts a PNG by its signature and header and takes its size; pixels stay blank.</summary>
		public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
		{
			byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
			// Only PNG data is accepted, while Unity's LoadImage also reads JPG.
			if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
			int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
			tex.Resize(Read(16), Read(20));
			return true;
		}
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; private set; }
		public Rect rect { get; private set; }
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
	}

	public class Material : Object
	{
		static readonly string[] properties = { "_MainTex", "_Color", "_BumpMap", "_BumpScale", "_Glossiness", "_Metallic", "_Cutoff", "_EmissionColor", "_EmissionMap", "_Cull" };
		internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
		internal readonly HashSet<string> keywords = new HashSet<string>();
		public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; }
		public Shader shader { get; set; }
		public Color color { get => values.TryGetValue("_Color", out object c) ? (Color)c : Color.white; set => values["_Color"] = value; }
		public Texture mainTexture { get => values.TryGetValue("_MainTex", out object t) ? (Texture)t : null; set => values["_MainTex"] = value; }
		/// <summary>
		/// The answer comes from a fixed list and does not depend on the shader, whereas Unity asks
		/// the material's shader.
		/// </summary>
		public bool HasProperty(string name) => properties.Contains(name);
		public void SetTexture(string name, Texture value) => values[name] = value;
		public void SetFloat(string name, float value) => values[name] = value;
		public void SetColor(string name, Color value) => values[name] = value;
		public void EnableKeyword(string keyword) => keywords.Add(keyword);
		public void DisableKeyword(string keyword) => keywords.Remove(keyword);
	}

	public class MaterialPropertyBlock
	{
		internal readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
		public void SetColor(string name, Color value) => colors[name] = value;
	}

	public struct BoneWeight
	{
		public int boneIndex0 { get; set; }
		public int boneIndex1 { get; set; }
		public int boneIndex2 { get; set; }
		public int boneIndex3 { get; set; }
		public float weight0 { get; set; }
		public float weight1 { get; set; }
		public float weight2 { get; set; }
		public float weight3 { get; set; }
	}

	public class Mesh : Object
	{
		public IndexFormat indexFormat { get; set; }
		public Vector3[] vertices { get; set; } = new Vector3[0];
		public Vector3[] normals { get; set; } = new Vector3[0];
		public Vector2[] uv { get; set; } = new Vector2[0];
		public int[] triangles { get; set; } = new int[0];
		public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
		public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
		public Bounds bounds { get; private set; }
		public int vertexCount => vertices.Length;
		public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
		/// <summary>
		/// The channel is ignored, so every call replaces the first UV set.
		/// </summary>
		public void SetUVs(int channel, List<Vector2> v) => uv = v.ToArray();
		/// <summary>
		/// The submesh is ignored, so a mesh holds a single triangle list.
		/// </summary>
		public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
		public void RecalculateBounds()
		{
			// Bounds change only when this is called, whereas Unity also recalculates them when
			// triangles are assigned.
			if (vertices.Length == 0) { bounds = default; return; }
			var b = new Bounds(vertices[0], Vector3.zero);
			foreach (Vector3 v in vertices) b.Encapsulate(new Bounds(v, Vector3.zero));
			bounds = b;
		}
		/// <summary>
		/// Every normal is set to point up instead of being computed from the triangles as in
		/// Unity.
		/// </summary>
		public void RecalculateNormals() => normals = Enumerable.Repeat(Vector3.up, vertices.Length).ToArray();
		public void RecalculateTangents() { }
		public void UploadMeshData(bool markNoLongerReadable) { }
	}

	public class Renderer : Component
	{
		public bool enabled { get; set; } = true;
		public Material[] sharedMaterials { get; set; } = new Material[0];
		public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
		internal MaterialPropertyBlock block;
		public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties;
	}

	public class MeshFilter : Component { public Mesh sharedMesh { get; set; } }
	public class MeshRenderer : Renderer { }
	public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }
	public class SkinnedMeshRenderer : Renderer
	{
		public Transform[] bones { get; set; } = new Transform[0];
		public Transform rootBone { get; set; }
		public Mesh sharedMesh { get; set; }
		public SkinQuality quality { get; set; }
		public Bounds localBounds { get; set; }
	}

	public enum LightShadows { None, Hard, Soft }
	public class Light : Behaviour
	{
		public float range { get; set; } = 10;
		public LightShadows shadows { get; set; }
		public Color color { get; set; } = Color.white;
		public float intensity { get; set; } = 1;
	}

	public class Camera : Behaviour
	{
		static Camera main_;
		/// <summary>The first live camera, as the engine finds the one tagged main.</summary>
		public static Camera main => main_ ? main_ : main_ = Engine.objects.Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c);
		/// <summary>A pinhole looking down the camera's forward axis with a 60 degree vertical view.</summary>
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 local = transform.InverseTransformPoint(position);
			float focal = Screen.height * .5f / MathF.Tan(MathF.PI / 6), z = Mathf.Abs(local.z) < 1e-5f ? 1e-5f : local.z;
			return new Vector3(Screen.width * .5f + local.x / z * focal, Screen.height * .5f + local.y / z * focal, local.z);
		}
	}

	public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
	public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
	public class Gradient
	{
		public GradientColorKey[] colorKeys { get; private set; } = new GradientColorKey[0];
		public GradientAlphaKey[] alphaKeys { get; private set; } = new GradientAlphaKey[0];
		public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
	}

	public enum ParticleSystemSimulationSpace { Local, World }
	public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
	public class ParticleSystemRenderer : Renderer { }

	public class ParticleSystem : Component
	{
		internal bool loop = true, playOnAwake = true, emissionOn = true, shapeOn = true, colorOn;
		internal int maxParticles = 1000;
		internal ParticleSystemSimulationSpace space;
		internal MinMaxGradient colors;
		/// <summary>How many particles were emitted since the last clear.</summary>
		public int particleCount { get; private set; }
		public bool isPlaying { get; private set; }
		internal override void OnAdded() { if (!gameObject.GetComponent<ParticleSystemRenderer>()) gameObject.AddComponent<ParticleSystemRenderer>(); isPlaying = playOnAwake; }

		public struct MainModule
		{
			internal ParticleSystem s;
			public bool loop { get => s.loop; set => s.loop = value; }
			public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
			public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
			public ParticleSystemSimulationSpace simulationSpace { get => s.space; set => s.space = value; }
		}
		public struct EmissionModule { internal ParticleSystem s; public bool enabled { get => s.emissionOn; set => s.emissionOn = value; } }
		public struct ShapeModule { internal ParticleSystem s; public bool enabled { get => s.shapeOn; set => s.shapeOn = value; } }
		public struct ColorOverLifetimeModule
		{
			internal ParticleSystem s;
			public bool enabled { get => s.colorOn; set => s.colorOn = value; }
			public MinMaxGradient color { get => s.colors; set => s.colors = value; }
		}
		public struct MinMaxGradient { public Gradient gradient; public MinMaxGradient(Gradient gradient) { this.gradient = gradient; } }
		public struct EmitParams
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
			public Color32 startColor { get; set; }
			public float startSize { get; set; }
			public float startLifetime { get; set; }
		}

		public MainModule main => new MainModule { s = this };
		public EmissionModule emission => new EmissionModule { s = this };
		public ShapeModule shape => new ShapeModule { s = this };
		public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule { s = this };
		/// <summary>
		/// Only a count is kept and emitted particles never expire, so the count grows until
		/// maxParticles or a clearing Stop.
		/// </summary>
		public void Emit(EmitParams emitParams, int count) => particleCount = Mathf.Min(maxParticles, particleCount + count);
		public void Play() => isPlaying = true;
		public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
		{
			isPlaying = false;
			if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) particleCount = 0;
		}
	}

	public struct Color32
	{
		public byte r, g, b, a;
		/// <summary>
		/// The channels are truncated, whereas Unity rounds them; 0.5 becomes 127 here.
		/// </summary>
		public static implicit operator Color32(Color c) => new Color32 { r = (byte)(Mathf.Clamp01(c.r) * 255), g = (byte)(Mathf.Clamp01(c.g) * 255), b = (byte)(Mathf.Clamp01(c.b) * 255), a = (byte)(Mathf.Clamp01(c.a) * 255) };
	}
}
