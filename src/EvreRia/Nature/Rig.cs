/*
 * Builds a jointed, skinned creature model at runtime and poses it every frame by writing bone
 * transforms directly. Create picks the size, the shared skin material and the bone pivots, makes
 * one Transform per pivot under a scaled body object, and attaches a SkinnedMeshRenderer whose
 * mesh comes from a binary file cached per form and detail level. Pose takes the current skill,
 * its time, the age, the health and the viewer distance, derives walk pace and stride phase from
 * how far the parent moved, blends attack envelopes, and lays out trunk, limbs and, for the boss,
 * the face. Collapse takes over for a death sag, and Fall spawns a new rig and hands it to a
 * Wither component. Meshes, skin materials, textures and the mouth mesh and material are static,
 * so every rig shares them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace EvreRia.Nature
{
  internal sealed class Rig
  {
    /// <summary>
    /// Point light on the gills object under the head bone; only the boss form creates it, in
    /// SetupFace.
    /// </summary>
    private Light faceLight;
    /// <summary>
    /// Per-renderer overrides, so the emission pulse changes only this renderer and not the skin
    /// material that all rigs of the form share.
    /// </summary>
    private MaterialPropertyBlock glowProps;
    private bool canPulse;
    /// <summary>
    /// World-space look direction; FacePose turns it into parent space, and a near-zero vector
    /// falls back to idle head sway.
    /// </summary>
    internal Vector3 gaze;
    /// <summary>
    /// Counts down in seconds inside FacePose; set to about 2.1, the mouth opens between 2.1 and
    /// 1.7, stays open, then closes between 0.35 and 0.
    /// </summary>
    internal float roar;
    internal float talk;
    internal int shots;
    /// <summary>
    /// Smoothed head yaw, head pitch, jaw opening (0 to 1) and a slower copy of the yaw that the
    /// cap trails with.
    /// </summary>
    private float headTurn;
    private float nod;
    private float jawOpen;
    private float capLag;
    /// <summary>
    /// Mouth mesh and material, built once and shared by every boss rig.
    /// </summary>
    private static Mesh palate;
    private static Material throat;
    /// <summary>
    /// Stays null when SetupMaw finds no usable shader, so every use checks it first.
    /// </summary>
    private Transform gape;
    private static Texture2D albedo;
    private static Texture2D normal;
    /// <summary>
    /// Child of the parent, scaled by size; bones are its children, so pivots and bone offsets are
    /// in unscaled model units.
    /// </summary>
    private Transform body;
    /// <summary>
    /// Index layout: 0 root, 1 cap, 2 head, 3 snout, 4 to 6 and 7 to 9 hip, knee and ankle, 10 to
    /// 12 and 13 to 15 shoulder, elbow and wrist; the boss adds 16 jaw and 17 and 18 brows.
    /// </summary>
    private Transform[] joints;
    private Vector3[] pivots;
    private SkinnedMeshRenderer skin;
    private bool boss;
    private float size;
    /// <summary>
    /// Stride cycle in 0 to 1, advanced by distance travelled rather than by time, so the feet
    /// match ground speed.
    /// </summary>
    private float phase;
    /// <summary>
    /// Walk blend from 0 (standing) to 1 (full stride).
    /// </summary>
    private float pace;
    /// <summary>
    /// Flinch amount, set to 1 by Hurt and drained at 2.8 per second in Pose.
    /// </summary>
    private float hurt;
    private Vector3 last;
    internal int step;
    /// <summary>
    /// Smoothed horizontal velocity in the parent's local space.
    /// </summary>
    private Vector3 velocity;
    /// <summary>
    /// Smoothed yaw rate in degrees per second, clamped to plus or minus 85.
    /// </summary>
    private float turn;
    private float oldYaw;
    /// <summary>
    /// Scale multiplier set by Fold; for the boss, below 0.95 the light and mouth are hidden and at
    /// 0.18 or below the skin is too.
    /// </summary>
    private float folded = 1f;
    /// <summary>
    /// Starts at -1 so the first SetLOD call always loads a mesh.
    /// </summary>
    private int lod = -1;
    private int footBeat = -1;
    /// <summary>
    /// Keyed by relative path such as "Mykorr/1.brm"; an entry is reused only while its mesh has
    /// not been destroyed.
    /// </summary>
    private static readonly Dictionary<string, Mesh> meshes = new Dictionary<string, Mesh>();
    /// <summary>
    /// Slot 0 holds the small form's material, slot 1 the boss's.
    /// </summary>
    private static readonly Material[] skins = new Material[2];

    /// <summary>
    /// Takes the value unclamped; Pose applies it on its next call.
    /// </summary>
    internal void Fold(float value)
    {
      folded = value;
    }

    /// <summary>
    /// World point fixed in head-bone space, so it follows the posed head; needs the joints Create
    /// builds.
    /// </summary>
    internal Vector3 Mouth
    {
      get { return joints[2].TransformPoint(new Vector3(0.036f, 0.04f, 0.11f)); }
    }

    /// <summary>
    /// Boss only: adds the mouth and a green light under the head, both riding on joint 2.
    /// </summary>
    private void SetupFace()
    {
      SetupMaw();
      // Checked once; without an emission property the skin glow is skipped, but the light
      // intensity still pulses.
      canPulse = skin.sharedMaterial.HasProperty("_EmissionColor");
      glowProps = new MaterialPropertyBlock();
      GameObject gills = new GameObject("Mykorr • gills");
      gills.transform.SetParent(joints[2], false);
      gills.transform.localPosition = new Vector3(0.052f, 0.108f, 0.172f);
      faceLight = gills.AddComponent<Light>();
      // Range scales with size against the default boss size of 5.4, clamped to 0.22 to 1; size
      // 2.7 gives 0.5, so range 1.075.
      faceLight.range = 2.15f * Mathf.Clamp(size / 5.4f, 0.22f, 1f);
      faceLight.shadows = LightShadows.None;
      faceLight.color = new Color(0.65f, 1f, 0.28f);
      faceLight.intensity = 0.46f;
    }

    /// <summary>
    /// Runs from Pose after joints 1 to 3 are set; it replaces joint 2 but multiplies and adds onto
    /// joints 1 and 3, so called without Pose resetting them first, the offsets would pile up every
    /// frame.
    /// </summary>
    private void FacePose(Quaternion trunk, float clock, int skill, float t, float prep, float hold, float hit, float breath, float walk, float distance, float hp)
    {
      float dt = Time.deltaTime;
      roar = Mathf.Max(0f, roar - dt);
      Vector3 look = body.parent.InverseTransformDirection(gaze);
      float idle = 4.8f * Mathf.Sin(clock * 0.63f) + 1.4f * Mathf.Sin(clock * 1.12f);
      // Converts the look direction to degrees (57.29578 per radian) and clamps to plus or minus
      // 21; with no gaze, two slow sines give an idle sway of up to about 6.2 degrees.
      float yaw = look.sqrMagnitude > 0.01f ? Mathf.Clamp(Mathf.Atan2(look.x, look.z) * 57.29578f, -21f, 21f) : idle;
      // 1 - exp(-dt * rate) gives the same smoothing per second at any frame rate; the -10 is a
      // fixed resting offset.
      headTurn = Mathf.Lerp(headTurn, yaw - 10f + turn * 0.09f, 1f - Mathf.Exp(-dt * 5f));
      // Looking up raises the head within -7 to 14 degrees; windup subtracts and strike and flinch
      // terms add or subtract, so windup and strike tilt opposite ways.
      nod = Mathf.Lerp(nod, Mathf.Clamp(-look.y * 11f, -7f, 14f) + breath * 2.5f - 9f * prep + hit * 11f - hurt * 9f, 1f - Mathf.Exp(-dt * 6f));
      Quaternion head = trunk * Quaternion.Euler(nod, headTurn, walk * -3f + Mathf.Sin(clock * 0.71f) * 2f);
      Vector3 headPos = Around(pivots[2], pivots[0], trunk) + Vector3.up * breath * 0.005f;
      Joint(2, headPos, head);
      // Rises from 0 to 1 as roar falls from 2.1 to 1.7, and falls back to 0 as roar goes from
      // 0.35 to 0.
      float roarOpen = Smooth(0f, 0.35f, roar) * (1f - Smooth(1.7f, 2.1f, roar));
      float bite;
      switch (skill)
      {
        case 10:
          // Skill 10 chomps: an envelope rising from 1.15 to 1.48 s and falling from 2.8 to 3.35
          // s, times a cosine between 0.09 and 0.95; at t = 1.6 the cosine term is 0.95.
          bite = Smooth(1.15f, 1.48f, t) * (1f - Smooth(2.8f, 3.35f, t)) * (0.52f + 0.43f * Mathf.Cos((t - 1.6f) * 11.42f));
          break;
        case 2:
          bite = hold * (0.89f + 0.11f * Mathf.Sin(t * 15f));
          break;
        case 6:
          bite = hold * 0.9f;
          break;
        default:
          bite = hold * 0.35f;
          break;
      }
      // Sums speech chatter (0.35 to 1 of talk, times 0.76), a 0.06 resting gap, breathing,
      // windup, bite, strike, roar and flinch, then clamps to 0..1.
      float open = Mathf.Clamp01(talk * (0.35f + 0.65f * Mathf.Abs(Mathf.Sin(clock * 12.7f) * Mathf.Cos(clock * 4.9f))) * 0.76f + 0.06f + 0.045f * breath + prep * 0.25f + bite + hit * 0.51f + roarOpen * 0.9f + hurt * 0.35f);
      jawOpen = Mathf.Lerp(jawOpen, open, 1f - Mathf.Exp(-dt * 14f));
      MoveMaw(jawOpen);
      // At full opening the jaw drops 27 degrees and sinks 0.011 units below its pivot.
      Quaternion jaw = head * Quaternion.Euler(27f * jawOpen, 0f, -jawOpen * 2f);
      Vector3 jawPos = headPos + head * (pivots[16] - pivots[2] + Vector3.down * 0.011f * jawOpen);
      Joint(16, jawPos, jaw);
      // Brow 17 is the negative-x side, 18 the positive; both lower and tilt with a frown built
      // from windup, strike, flinch and roar.
      for (int brow = 17; brow <= 18; brow++)
      {
        float side = brow == 17 ? -1 : 1;
        float frown = prep + hit * 0.45f + hurt * 0.7f + roarOpen * 0.42f;
        Joint(brow, headPos + head * (pivots[brow] - pivots[2] + Vector3.up * (0.003f * breath - 0.007f * frown + side * 0.002f * Mathf.Sin(clock))), head * Quaternion.Euler(0f, 0f, side * frown * 13f));
      }
      // Slower rate than headTurn, so the cap turns after the head.
      capLag = Mathf.Lerp(capLag, headTurn, 1f - Mathf.Exp(-dt * 2.7f));
      joints[1].localRotation *= Quaternion.Euler(nod * 0.3f, capLag * 0.36f, -walk * 1.5f);
      // These add to the transforms Pose set this frame, so joint 3 follows jaw opening and joint
      // 1 follows nod and head turn.
      joints[3].localPosition += trunk * new Vector3(0.011f * walk, -0.016f * jawOpen, 0.012f * jawOpen);
      joints[3].localRotation *= Quaternion.Euler(5f * jawOpen, capLag * 0.38f, Mathf.Sin(clock * 1.25f) * 2f);
      // Baseline 1.28 plus breathing, attack and roar terms, with 0.9 extra below 25% health; at
      // rest with breath 0 the light gets 0.27 * 1.28 = about 0.35 at full size.
      float glow = 1.28f + 0.24f * breath + prep * 2.8f + hit * 3f + roarOpen * 1.9f + hold * 1.3f + (hp < 0.25f ? 0.9f : 0f);
      if (canPulse)
      {
        glowProps.SetColor("_EmissionColor", new Color(glow, glow, glow, 1f));
        skin.SetPropertyBlock(glowProps);
      }
      // Light is switched off beyond 24 units of viewer distance.
      faceLight.enabled = distance < 24f;
      faceLight.intensity = 0.27f * glow * Mathf.Clamp(size / 5.4f, 0.35f, 1f);
    }

    /// <summary>
    /// The mouth mesh is a fan of 36 rim points on a 0.038 by 0.018 ellipse, pushed back by cos
    /// squared into a shallow dish.
    /// </summary>
    private void SetupMaw()
    {
      if (!palate)
      {
        Vector3[] vertices = new Vector3[37];
        int[] triangles = new int[216];
        vertices[0] = new Vector3(0f, 0f, 0.002f);
        for (int i = 0; i < 36; i++)
        {
          float angle = i * Mathf.PI * 2f / 36f;
          float cos = Mathf.Cos(angle);
          float sin = Mathf.Sin(angle);
          vertices[i + 1] = new Vector3(cos * 0.038f, sin * 0.018f - 0.007f * cos * cos, -0.009f * cos * cos);
          // Each slice writes six indices: the same triangle twice with opposite winding, so it
          // shows from both sides; 36 slices give the 216 indices.
          int k = i * 6;
          triangles[k] = triangles[k + 3] = 0;
          triangles[k + 1] = triangles[k + 5] = i + 1;
          // (i + 1) % 36 + 1 wraps the last rim vertex 36 back to vertex 1.
          triangles[k + 2] = triangles[k + 4] = (i + 1) % 36 + 1;
        }
        Mesh mesh = new Mesh();
        mesh.name = "Mykorr • inner jaw";
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        palate = mesh;
        palate.RecalculateBounds();
      }
      if (!throat)
      {
        Shader shader = Shader.Find("Sprites/Default");
        if (!UsableShader(shader)) shader = Shader.Find("Legacy Shaders/Diffuse");
        // With neither shader usable, no mouth object is made and gape stays null.
        if (!UsableShader(shader)) return;
        throat = new Material(shader) { color = new Color(0.054f, 0.013f, 0.024f, 1f) };
      }
      GameObject maw = new GameObject("Mykorr • palate");
      gape = maw.transform;
      gape.SetParent(joints[2], false);
      maw.AddComponent<MeshFilter>().sharedMesh = palate;
      maw.AddComponent<MeshRenderer>().sharedMaterial = throat;
      // Starts hidden; MoveMaw shows it once the jaw opens far enough.
      maw.SetActive(false);
    }

    /// <summary>
    /// Shown only above 0.14 opening; its height scales as 1.42 * f, so f = 0.5 gives 0.71 tall and
    /// 0.89 wide.
    /// </summary>
    private void MoveMaw(float f)
    {
      if (!gape) return;
      bool visible = f > 0.14f;
      // SetActive is called only when visibility actually changes.
      if (gape.gameObject.activeSelf != visible) gape.gameObject.SetActive(visible);
      if (!visible) return;
      gape.localPosition = new Vector3(0.033f, 0.047f - 0.012f * f, 0.101f + 0.011f * f);
      gape.localRotation = Quaternion.Euler(0f, 18f, 0f);
      gape.localScale = new Vector3(0.78f + 0.22f * f, 1.42f * f, 1f);
    }

    /// <summary>
    /// Loads a PNG from the plugin's asset folder into a mipmapped texture; linear is true for data
    /// such as normal maps. The 2 by 2 size is replaced by LoadImage, whose last argument drops the
    /// CPU copy.
    /// </summary>
    private static Texture2D Tex(string name, bool linear)
    {
      Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear);
      try
      {
        if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(Plugin.Assets, name + ".png")), true))
          throw new IOException(name);
      }
      catch
      {
        UnityEngine.Object.Destroy(tex);
        throw;
      }
      // Keeps the texture alive through unused-asset cleanup, since it stays cached in a static
      // field.
      tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
      return tex;
    }

    internal static bool UsableShader(Shader shader)
    {
      // Unity's object check fails for null and for destroyed shaders, and isSupported rejects
      // shaders this GPU cannot run.
      return shader && shader.isSupported;
    }

    /// <summary>
    /// Tries named shaders in order, then borrows the shader of any existing material under parent,
    /// including inactive ones, that has a main texture slot; null if none fit.
    /// </summary>
    private static Shader FindSkinShader(Transform parent)
    {
      foreach (string name in new string[] { "Custom/Creature", "Legacy Shaders/Diffuse", "Standard", "Custom/StaticRock", "Unlit/Texture" })
      {
        Shader shader = Shader.Find(name);
        if (UsableShader(shader)) return shader;
      }
      foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>(true))
      {
        foreach (Material material in renderer.sharedMaterials)
        {
          if (material && material.HasProperty("_MainTex") && UsableShader(material.shader)) return material.shader;
        }
      }
      return null;
    }

    /// <summary>
    /// Built once per form and cached only after every step succeeds; on an exception the
    /// half-built material is destroyed and the slot stays empty, so the next Create tries again.
    /// </summary>
    private static Material Skin(bool boss, Transform parent)
    {
      int slot = boss ? 1 : 0;
      if (skins[slot]) return skins[slot];
      Shader shader = FindSkinShader(parent);
      if (!UsableShader(shader)) throw new IOException("No supported creature shader available");
      // Both forms share one albedo and one normal texture, each loaded on first need.
      if (!albedo) albedo = Tex("albedo", false);
      if (!normal) normal = Tex("normal", true);
      Material material = new Material(shader);
      material.name = boss ? "BR Mykorr skin" : "BR Sporeling skin";
      material.hideFlags = HideFlags.DontUnloadUnusedAsset;
      try
      {
        if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", albedo);
        else if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", albedo);
        else throw new IOException("Shader has no albedo slot: " + shader.name);
        // The normal map keyword is enabled only when the shader has a bump slot.
        if (material.HasProperty("_BumpMap"))
        {
          material.SetTexture("_BumpMap", normal);
          material.EnableKeyword("_NORMALMAP");
        }
        if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 0.68f);
        if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.13f);
        if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.13f);
        if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0f);
        if (material.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", 0f);
        // The small form gets a strong green tint with green above 1; the boss keeps the texture's
        // own colours.
        Color tint = boss ? Color.white : new Color(0.37f, 1.55f, 0.42f, 1f);
        if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", tint);
        // Only the boss gets the heart emission map; the small form has emission switched off.
        if (boss && material.HasProperty("_EmissionMap"))
        {
          material.SetTexture("_EmissionMap", Tex("heart", false));
          material.EnableKeyword("_EMISSION");
          if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.white * 1.6f);
        }
        else material.DisableKeyword("_EMISSION");
        Plugin.Log("[BR Visual] " + material.name + " shader=" + shader.name + " atlas=" + albedo.width + "x" + albedo.height);
        skins[slot] = material;
      }
      catch
      {
        UnityEngine.Object.Destroy(material);
        throw;
      }
      return material;
    }

    /// <summary>
    /// 0 at or below a, 1 at or above b, eased between; Smooth(0, 0.35, 0.175) gives 0.5.
    /// </summary>
    private static float Smooth(float a, float b, float x)
    {
      return Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(a, b, x));
    }

    /// <summary>
    /// Orders a pair by weight, larger first, moving each bone index with its weight.
    /// </summary>
    private static void Sort(ref float a, ref int ai, ref float b, ref int bi)
    {
      if (b > a)
      {
        float w = a; a = b; b = w;
        int i = ai; ai = bi; bi = i;
      }
    }

    /// <summary>
    /// Computes skin weights from a vertex's model-space position for the small form, whose model
    /// has no weight file. Cap, head, arm, leg and snout each take a share of what is left, so
    /// weights always sum to 1 with the rest on the root.
    /// </summary>
    private static BoneWeight Weight(Vector3 p, bool boss)
    {
      float absX = Mathf.Abs(p.x);
      float height = p.y;
      int side = p.x > 0f ? 1 : 0;
      float cap = Smooth(boss ? 0.65f : 0.53f, boss ? 0.76f : 0.65f, height + (boss ? p.x * 0.13f : 0f));
      float head = (1f - cap) * Smooth(boss ? 0.44f : 0.39f, boss ? 0.6f : 0.53f, height) * (1f - Smooth(boss ? 0.18f : 0.1f, boss ? 0.3f : 0.17f, absX));
      float arm = (1f - cap - head) * Smooth(boss ? 0.22f : 0.1f, boss ? 0.34f : 0.19f, absX) * (1f - Smooth(boss ? 0.49f : 0.48f, boss ? 0.6f : 0.58f, height)) * Smooth(0.09f, 0.18f, height);
      float leg = (1f - cap - head - arm) * (1f - Smooth(boss ? 0.3f : 0.22f, boss ? 0.42f : 0.33f, height)) * Smooth(0f, boss ? 0.13f : 0.065f, absX) * (1f - Smooth(boss ? 0.32f : 0.14f, boss ? 0.46f : 0.26f, absX));
      float snout = boss ? (1f - cap - head - arm - leg) * Smooth(0.02f, 0.15f, p.z) * (1f - Smooth(0.075f, 0.15f, absX)) * Smooth(0.15f, 0.25f, height) * (1f - Smooth(0.43f, 0.55f, height)) : 0f;
      int i0 = 0, i1 = 1, i2 = 2, i3 = 3;
      float w0 = 1f - cap - head - arm - leg - snout;
      float w1 = cap;
      float w2 = head;
      float w3 = snout;
      // A limb vertex keeps cap plus two neighbouring limb bones, and the root absorbs every other
      // share; e.g. small form at height 0.02 and x = 0.1 is all leg, the ankle term is 1, so it
      // binds fully to bone 9.
      if (arm > leg && arm > 0.001f)
      {
        w0 += leg + snout;
        int shoulder = 10 + side * 3;
        float along = Smooth(boss ? 0.27f : 0.14f, boss ? 0.48f : 0.23f, absX);
        float lower = 1f - Smooth(boss ? 0.17f : 0.18f, boss ? 0.29f : 0.32f, height);
        // Below about the elbow height the pair is elbow and wrist, otherwise shoulder and elbow,
        // split by distance along the arm.
        if (lower > 0.5f)
        {
          i2 = shoulder + 1;
          i3 = shoulder + 2;
          w0 += head;
          w2 = arm * (1f - lower);
          w3 = arm * lower;
        }
        else
        {
          i2 = shoulder;
          i3 = shoulder + 1;
          w0 += head;
          w2 = arm * (1f - along);
          w3 = arm * along;
        }
      }
      else if (leg > 0.001f)
      {
        w0 += arm + snout;
        int hip = 4 + side * 3;
        float knee = 1f - Smooth(boss ? 0.14f : 0.11f, boss ? 0.25f : 0.2f, height);
        float ankle = 1f - Smooth(0.035f, 0.09f, height);
        w0 += head;
        if (ankle > 0.5f)
        {
          i2 = hip + 1;
          i3 = hip + 2;
          w2 = leg * (1f - ankle);
          w3 = leg * ankle;
        }
        else
        {
          i2 = hip;
          i3 = hip + 1;
          w2 = leg * (1f - knee);
          w3 = leg * knee;
        }
      }
      else
      {
        w0 += arm + leg;
      }
      // Five compare-swaps form a sorting network for four entries, so the weights leave in
      // descending order.
      Sort(ref w0, ref i0, ref w1, ref i1);
      Sort(ref w2, ref i2, ref w3, ref i3);
      Sort(ref w0, ref i0, ref w2, ref i2);
      Sort(ref w1, ref i1, ref w3, ref i3);
      Sort(ref w1, ref i1, ref w2, ref i2);
      return new BoneWeight { boneIndex0 = i0, weight0 = w0, boneIndex1 = i1, weight1 = w1, boneIndex2 = i2, weight2 = w2, boneIndex3 = i3, weight3 = w3 };
    }

    /// <summary>
    /// Reads int32 vertex count and index count, then per vertex three floats of position, three of
    /// normal and two of UV, then the int32 indices. End of file throws before anything is cached.
    /// </summary>
    private static Mesh Model(bool boss, int lod, Vector3[] pivots)
    {
      string path = (boss ? "Mykorr" : "Sporeling") + "/" + lod.ToString() + ".brm";
      Mesh mesh;
      if (meshes.TryGetValue(path, out mesh) && mesh) return mesh;
      using (BinaryReader reader = new BinaryReader(new BufferedStream(File.OpenRead(Path.Combine(Plugin.Assets, path)), 262144)))
      {
        Vector3 Read()
        {
          return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
        int vertexCount = reader.ReadInt32();
        int indexCount = reader.ReadInt32();
        Vector3[] vertices = new Vector3[vertexCount];
        Vector3[] normals = new Vector3[vertexCount];
        Vector2[] uv = new Vector2[vertexCount];
        int[] triangles = new int[indexCount];
        BoneWeight[] weights = new BoneWeight[vertexCount];
        // Boss weights come from a side file of 8 bytes per vertex: four bone indices, then four
        // weights scaled from 0..255 to 0..1.
        byte[] rig = boss ? File.ReadAllBytes(Path.Combine(Plugin.Assets, "Mykorr", lod.ToString() + ".skin")) : null;
        if (boss && rig.Length != 8 * vertexCount) throw new IOException("Wrong rig data: " + path);
        for (int i = 0; i < vertexCount; i++)
        {
          Vector3 vertex = vertices[i] = Read();
          normals[i] = Read();
          uv[i] = new Vector2(reader.ReadSingle(), reader.ReadSingle());
          int k = i * 8;
          weights[i] = boss
            ? new BoneWeight { boneIndex0 = rig[k], boneIndex1 = rig[k + 1], boneIndex2 = rig[k + 2], boneIndex3 = rig[k + 3], weight0 = rig[k + 4] / 255f, weight1 = rig[k + 5] / 255f, weight2 = rig[k + 6] / 255f, weight3 = rig[k + 7] / 255f }
            : Weight(vertex, false);
        }
        for (int i = 0; i < indexCount; i++) triangles[i] = reader.ReadInt32();
        // Each bindpose only moves the pivot to the origin, so bones start unrotated at their
        // pivots; bone order must match pivot order.
        Matrix4x4[] bindposes = new Matrix4x4[pivots.Length];
        for (int i = 0; i < bindposes.Length; i++) bindposes[i] = Matrix4x4.Translate(-pivots[i]);
        mesh = new Mesh();
        mesh.name = path;
        // 32-bit indices allow meshes above 65535 vertices.
        mesh.indexFormat = IndexFormat.UInt32;
        mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.uv = uv;
        mesh.triangles = triangles;
        mesh.boneWeights = weights;
        mesh.bindposes = bindposes;
        // Tangents are needed by the normal map; after upload the mesh data is no longer readable
        // from script.
        mesh.RecalculateTangents();
        mesh.UploadMeshData(true);
        Plugin.Log("[BR Visual] Loaded " + path + " / " + vertexCount + " vertices / " + (indexCount / 3) + " triangles");
        meshes[path] = mesh;
      }
      return mesh;
    }

    /// <summary>
    /// Default size is 5.4 for the boss and 0.78 for the small form; any positive overrideSize
    /// replaces it. The skin material is fetched before any object exists, so a failure there
    /// leaves nothing behind.
    /// </summary>
    internal static Rig Create(Transform parent, bool boss, float overrideSize = 0f)
    {
      Rig rig = new Rig { boss = boss, size = overrideSize > 0f ? overrideSize : boss ? 5.4f : 0.78f, last = parent.position };
      Material material = Skin(boss, parent);
      rig.body = new GameObject("BR skin").transform;
      rig.body.SetParent(parent, false);
      rig.body.localScale = Vector3.one * rig.size;
      try
      {
        rig.pivots = new Vector3[boss ? 19 : 16];
        rig.pivots[0] = new Vector3(0f, 0.38f, 0f);
        rig.pivots[1] = new Vector3(0f, boss ? 0.72f : 0.61f, 0f);
        rig.pivots[2] = new Vector3(0f, boss ? 0.56f : 0.48f, 0.03f);
        rig.pivots[3] = new Vector3(0f, 0.47f, 0.14f);
        // s = 0 is the negative-x side (leg 4, arm 10), s = 1 the positive (leg 7, arm 13).
        for (int s = 0; s < 2; s++)
        {
          float side = s == 0 ? -1 : 1;
          int leg = 4 + s * 3;
          int arm = 10 + s * 3;
          rig.pivots[leg] = new Vector3(side * (boss ? 0.16f : 0.087f), boss ? 0.36f : 0.29f, 0f);
          rig.pivots[leg + 1] = new Vector3(side * (boss ? 0.2f : 0.1f), boss ? 0.19f : 0.15f, 0.012f);
          rig.pivots[leg + 2] = new Vector3(side * (boss ? 0.23f : 0.115f), 0.045f, 0.055f);
          rig.pivots[arm] = new Vector3(side * (boss ? 0.235f : 0.109f), boss ? 0.5f : 0.44f, 0f);
          rig.pivots[arm + 1] = new Vector3(side * (boss ? 0.4f : 0.175f), boss ? 0.36f : 0.32f, 0.018f);
          rig.pivots[arm + 2] = new Vector3(side * (boss ? 0.51f : 0.22f), boss ? 0.19f : 0.225f, 0.045f);
        }
        // The boss moves its head pivot, adds jaw and brow pivots, and staggers the arm joints
        // along z.
        if (boss)
        {
          rig.pivots[2] = new Vector3(0.031f, 0.587f, 0.027f);
          rig.pivots[16] = new Vector3(0.048f, 0.641f, 0.064f);
          rig.pivots[17] = new Vector3(0.015f, 0.692f, 0.137f);
          rig.pivots[18] = new Vector3(0.096f, 0.693f, 0.098f);
          rig.pivots[10].z = 0.06f;
          rig.pivots[11].z = 0.16f;
          rig.pivots[12].z = 0.26f;
          rig.pivots[13].z = -0.045f;
          rig.pivots[14].z = -0.035f;
          rig.pivots[15].z = 0.02f;
        }
        rig.joints = new Transform[rig.pivots.Length];
        for (int i = 0; i < rig.joints.Length; i++)
        {
          Transform joint = rig.joints[i] = new GameObject("Joint " + i.ToString()).transform;
          joint.SetParent(rig.body, false);
          joint.localPosition = rig.pivots[i];
        }
        rig.skin = rig.body.gameObject.AddComponent<SkinnedMeshRenderer>();
        // Bone order matches pivot order, so weight indices and bindposes line up with joints.
        rig.skin.bones = rig.joints;
        rig.skin.rootBone = rig.body;
        rig.skin.sharedMaterial = material;
        rig.skin.quality = SkinQuality.Bone4;
        // Starts at level 2, the one Pose uses for distant views.
        rig.SetLOD(2);
        if (boss) rig.SetupFace();
        Plugin.Log("[BR Visual] Ready " + (boss ? "BR_Mykorr" : "BR_Sporeling"));
        return rig;
      }
      catch
      {
        // SetActive hides the partial rig at once, since Destroy takes effect only at the end of
        // the frame.
        rig.body.gameObject.SetActive(false);
        UnityEngine.Object.Destroy(rig.body.gameObject);
        throw;
      }
    }

    /// <summary>
    /// No-op for the current level; bounds are a fixed 2.7 box raised 0.5, in body units, so
    /// culling does not follow the animated pose.
    /// </summary>
    private void SetLOD(int level)
    {
      if (lod == level) return;
      Mesh mesh = Model(boss, level, pivots);
      skin.sharedMesh = mesh;
      lod = level;
      skin.localBounds = new Bounds(Vector3.up * 0.5f, Vector3.one * 2.7f);
    }

    /// <summary>
    /// Pose turns the skin back on at its start, and FacePose re-enables the light by distance.
    /// </summary>
    internal void Hide()
    {
      skin.enabled = false;
      if (faceLight) faceLight.enabled = false;
      if (gape) gape.gameObject.SetActive(false);
    }

    /// <summary>
    /// The flinch fades in about 0.36 seconds at Pose's decay rate.
    /// </summary>
    internal void Hurt()
    {
      hurt = 1f;
      Fx.Burst(body.position + Vector3.up * size * 0.48f, 1f, 14);
    }

    /// <summary>
    /// Scale is reset to one each call, which clears the per-frame cap scaling.
    /// </summary>
    private void Joint(int i, Vector3 p, Quaternion q)
    {
      joints[i].localPosition = p;
      joints[i].localRotation = q;
      joints[i].localScale = Vector3.one;
    }

    /// <summary>
    /// Rotates point p about center by rot.
    /// </summary>
    private Vector3 Around(Vector3 p, Vector3 center, Quaternion rot)
    {
      return center + rot * (p - center);
    }

    /// <summary>
    /// Two-bone IK by the law of cosines: the knee sits along distance from the hip toward the foot
    /// and offset out along a forward, slightly outward bend direction. With thigh and shin 1 and
    /// distance 1.2, along is 0.6 and offset 0.8.
    /// </summary>
    private void Leg(int i, Vector3 hip, Vector3 foot, Quaternion bodyRot, float side)
    {
      Vector3 thigh = pivots[i + 1] - pivots[i];
      Vector3 shin = pivots[i + 2] - pivots[i + 1];
      float thighLength = thigh.magnitude;
      float shinLength = shin.magnitude;
      Vector3 reach = foot - hip;
      // The clamp keeps the leg just short of straight and away from zero length, so along and
      // offset stay defined.
      float distance = Mathf.Clamp(reach.magnitude, 0.05f, thighLength + shinLength - 0.002f);
      reach = reach.normalized;
      Vector3 bend = Vector3.ProjectOnPlane(Vector3.forward + Vector3.right * side * 0.22f, reach).normalized;
      float along = (thighLength * thighLength - shinLength * shinLength + distance * distance) / (2f * distance);
      float offset = Mathf.Sqrt(Mathf.Max(0f, thighLength * thighLength - along * along));
      Vector3 knee = hip + reach * along + bend * offset;
      Vector3 ankle = hip + reach * distance;
      Joint(i, hip, Quaternion.FromToRotation(thigh, knee - hip));
      Joint(i + 1, knee, Quaternion.FromToRotation(shin, ankle - knee));
      // The ankle turns by a fifth of the trunk yaw, mapped into -180..180 first.
      Joint(i + 2, ankle, Quaternion.Euler(0f, Mathf.DeltaAngle(0f, bodyRot.eulerAngles.y) * 0.2f, 0f));
    }

    /// <summary>
    /// Forward kinematics: elbow and wrist follow the pivot offsets rotated by the accumulated
    /// shoulder and elbow rotations.
    /// </summary>
    private void Arm(int i, Vector3 shoulder, Quaternion upper, Quaternion elbow, Quaternion wrist)
    {
      Vector3 elbowPos = shoulder + upper * (pivots[i + 1] - pivots[i]);
      Quaternion lower = upper * elbow;
      Vector3 wristPos = elbowPos + lower * (pivots[i + 2] - pivots[i + 1]);
      Joint(i, shoulder, upper);
      Joint(i + 1, elbowPos, lower);
      Joint(i + 2, wristPos, lower * wrist);
    }

    /// <summary>
    /// Per-frame pose entry. A boss under size 2 uses level 1 within 12 units, else 2; otherwise
    /// level 2 beyond 29 (boss) or 14 units, level 0 within 9 or 4 (for the boss only with the
    /// OriginalBossMesh setting), else 1. A boss at 20 units uses 1.
    /// </summary>
    internal void Pose(int skill, float t, float age, float hp, float distance)
    {
      skin.enabled = true;
      bool small = boss && size < 2f;
      SetLOD(small
        ? (distance > 12f ? 2 : 1)
        : distance > (boss ? 29 : 14) ? 2 : distance < (boss ? 9 : 4) && (!boss || Plugin.OriginalBossMesh.Value) ? 0 : 1);
      // The floor keeps the divisions by dt finite.
      float dt = Mathf.Max(0.001f, Time.deltaTime);
      float clock = Time.time;
      Vector3 pos = body.parent.position;
      Vector3 delta = pos - last;
      last = pos;
      delta.y = 0f;
      // A horizontal jump of over 4 units in one frame counts as no movement.
      if (delta.magnitude > 4f) delta = Vector3.zero;
      velocity = Vector3.Lerp(velocity, body.parent.InverseTransformDirection(delta / dt), 1f - Mathf.Exp(-dt * 9f));
      float speed = velocity.magnitude;
      // Pace eases toward speed / 1.1, rising at 3 per second while moving faster than 0.15 and
      // changing at 5 per second otherwise.
      pace = Mathf.MoveTowards(pace, Mathf.Clamp01(speed / 1.1f), dt * (speed > 0.15f ? 3 : 5));
      // Stride in world units: 1.96 at the default boss size and scaled with size, 0.32 for the
      // small form; a small form moving 0.16 advances half a cycle.
      float stride = boss ? 1.96f * size / 5.4f : 0.32f;
      phase = Mathf.Repeat(phase + delta.magnitude / stride, 1f);
      // Beat is 0 in the first half of the cycle and 1 in the second; each change marks a
      // footfall.
      int beat = Mathf.FloorToInt(phase * 2f);
      float yaw = body.parent.eulerAngles.y;
      turn = Mathf.Lerp(turn, Mathf.Clamp(Mathf.DeltaAngle(oldYaw, yaw) / dt, -85f, 85f), dt * 5f);
      oldYaw = yaw;
      hurt = Mathf.Max(0f, hurt - dt * 2.8f);
      float prep = 0f;
      float hit = 0f;
      float hold = 0f;
      // A skill counts as acting from t = 0 until 0.8 s past its length.
      bool acting = skill > 0 && t >= 0f && t < Arts.Length(skill) + 0.8f;
      if (acting)
      {
        float charge = Arts.Charge(skill);
        float length = Arts.Length(skill);
        // Windup rises until 86% of the charge time and fades across the charge; hit peaks just
        // after the charge and fades by 0.65 s past it; hold runs from the charge to the skill
        // length and fades over 0.78 s.
        prep = Smooth(0f, charge * 0.86f, t) * (1f - Smooth(charge - 0.16f, charge + 0.09f, t));
        hit = Smooth(charge - 0.16f, charge + 0.1f, t) * (1f - Smooth(charge + 0.15f, charge + 0.65f, t));
        hold = Smooth(charge - 0.12f, charge + 0.2f, t) * (1f - Smooth(length, length + 0.78f, t));
      }
      // Walking is damped out during an action.
      if (acting) pace = Mathf.MoveTowards(pace, 0f, dt * 6f);
      float walk = Mathf.Sin(phase * 2f * Mathf.PI) * pace;
      float breath = Mathf.Sin(clock * (boss ? 1.15f : 2.5f));
      float pitch = 0f;
      float raise = 0f;
      float spread = 0f;
      float bend = 0f;
      float chest = 0f;
      float twist = 0f;
      if (acting)
      {
        // Per-skill angle offsets in degrees; skills without a case keep all zeros.
        switch (skill)
        {
          case 1:
            raise = prep * 105f - hit * 36f;
            bend = prep * 42f - hit * 24f;
            pitch = -prep * 13f + hit * 34f;
            chest = -prep * 7f + hit * 14f;
            break;
          case 2:
            pitch = -prep * 17f + hold * 13f;
            spread = prep * 23f + hold * 13f;
            chest = -prep * 20f + hold * 12f;
            bend = hold * 20f;
            break;
          case 3:
            raise = prep * 42f - hold * 29f;
            spread = prep * 28f + hold * 10f;
            pitch = hold * 22f;
            bend = prep * 38f;
            break;
          case 4:
            raise = prep * 26f + hold * 11f;
            chest = -prep * 13f + hold * 7f * Mathf.Sin(t * 9f);
            twist = hold * 5f * Mathf.Sin(t * 6f);
            break;
          case 5:
            raise = prep * 54f - hold * 32f;
            pitch = hold * 31f;
            twist = hold * 13f;
            bend = prep * 46f;
            break;
          case 6:
            raise = prep * 88f + hold * 18f;
            spread = prep * 38f + hold * 22f;
            pitch = -prep * 22f + hit * 20f;
            chest = -prep * 12f + hold * 5f * Mathf.Sin(t * 12f);
            break;
          case 7:
            pitch = -prep * 13f + hit * 32f;
            raise = prep * 25f - hit * 20f;
            chest = hit * 24f;
            break;
          case 9:
            raise = prep * 66f - hold * 35f;
            spread = prep * 48f + hold * 16f;
            pitch = hold * 21f;
            bend = prep * 36f;
            break;
          case 10:
            raise = prep * 61f + hold * 18f;
            spread = prep * 24f + hit * 25f;
            pitch = -prep * 12f + hit * 19f;
            twist = -prep * 14f + hold * 10f;
            bend = prep * 28f;
            chest = -prep * 12f;
            break;
        }
      }
      // The boss adds breathing and idle sway on top, with fixed offsets of 3 degrees spread and 7
      // degrees bend.
      if (boss)
      {
        float sway = Mathf.Cos(phase * 2f * Mathf.PI) * pace;
        pitch = pitch * 0.74f + breath * 1.55f + Mathf.Abs(sway) * 2f;
        twist += 2.8f * Mathf.Sin(clock * 0.63f) + walk * 4f;
        raise = raise * 0.79f + 4f * breath;
        spread += 3f + 2f * Mathf.Cos(clock * 1.13f);
        bend += 7f + 2.6f * Mathf.Sin(clock * 1.15f - 0.62f);
        if (acting && skill == 2) pitch += hold * 2.7f * Mathf.Sin(t * 10f);
      }
      // Skill 7 lunges in an arch from t = 0.34 to 0.87, peaking at 0.34 * size forward and 0.24 *
      // size up.
      float lunge = skill == 7 && acting ? Mathf.Sin(Mathf.PI * Smooth(0.34f, 0.87f, t)) : 0f;
      float slam = skill == 1 || skill == 3 || skill == 5 || skill == 9 ? hit * 0.075f : 0f;
      float crouch = slam + prep * 0.022f;
      float bob = (boss ? 0.008f : 0.018f) * Mathf.Abs(walk);
      body.localScale = size * folded * Vector3.one;
      // During the first 0.95 s of age the body rises from 1.05 * size below its place to it.
      body.localPosition = Vector3.up * size * (bob - crouch + lunge * 0.24f - 1.05f * (1f - Smooth(0f, 0.95f, age))) + Vector3.forward * (lunge * 0.34f * size);
      Quaternion trunk = Quaternion.Euler(pitch + pace * 4f + hurt * 7f, twist + walk * 4f + turn * 0.045f, walk * 2f - turn * 0.027f);
      Vector3 root = pivots[0] + Vector3.up * (0.006f * breath) + Vector3.right * (boss ? 0.018f * walk : 0f);
      Joint(0, root, trunk);
      Joint(1, Around(pivots[1], pivots[0], trunk) + root - pivots[0], trunk * Quaternion.Euler(chest + breath * 0.65f, 0f, walk * 1.2f));
      // Set after Joint, which would otherwise reset the scale to one.
      joints[1].localScale = new Vector3(1f + 0.012f * prep, 1f + 0.007f * breath, 1f + 0.012f * prep);
      Joint(2, Around(pivots[2], pivots[0], trunk) + root - pivots[0], trunk * Quaternion.Euler(-pitch * 0.22f, turn * 0.025f, 0f));
      Joint(3, Around(pivots[3], pivots[0], trunk), trunk * Quaternion.Euler(-pitch * 0.12f + breath * 2.2f, 0f, -walk * 2f));
      // Must follow the joint 1 to 3 writes above, since FacePose builds on them.
      if (boss) FacePose(trunk, clock, skill, t, prep, hold, hit, breath, walk, distance, hp);
      for (int s = 0; s < 2; s++)
      {
        float side = s == 0 ? -1 : 1;
        // The legs run half a cycle apart: the first 60% is stance, the foot sliding from +0.5 to
        // -0.5, and the last 40% swings it back with a sine lift.
        float cycle = Mathf.Repeat(phase + s * 0.5f, 1f);
        float swing = cycle < 0.6f ? 0f : Mathf.InverseLerp(0.6f, 1f, cycle);
        float reach = cycle < 0.6f ? Mathf.Lerp(0.5f, -0.5f, cycle / 0.6f) : Mathf.Lerp(-0.5f, 0.5f, Mathf.SmoothStep(0f, 1f, swing));
        float lift = swing > 0f ? Mathf.Sin(swing * Mathf.PI) : 0f;
        int leg = 4 + s * 3;
        int arm = 10 + s * 3;
        Vector3 hip = pivots[leg] + Vector3.up * (crouch * 0.15f) + Vector3.right * walk * 0.009f;
        Vector3 heading = velocity.sqrMagnitude > 0.025f ? velocity.normalized : Vector3.forward;
        // Dividing the stride by size turns world units into body units; the boss steps 0.6 as
        // far.
        Vector3 foot = pivots[leg + 2] + heading * (reach * stride / size * pace * (boss ? 0.6f : 1f)) + Vector3.up * (lift * pace * (boss ? 0.065f : 0.09f) + crouch - bob);
        Leg(leg, hip, foot, trunk, side);
        Vector3 shoulder = Around(pivots[arm], pivots[0], trunk) + root - pivots[0];
        // Skill 5 raises the positive-x arm 45% higher.
        float raiseScale = skill == 5 && s == 1 ? 1.45f : 1f;
        float flail = boss ? Mathf.Sin(clock * 1.29f + s * 2) * 4f + walk * side * 7f : 0f;
        float strike = 0f;
        if (boss)
        {
          // During hold the boss arms wave 2.6 radians apart; skills 4, 5 and 10 swing 16 degrees,
          // others 4.
          float wave = hold * Mathf.Sin((t - Arts.Charge(skill)) * 5.2f + s * 2.6f);
          strike = wave * (skill == 4 || skill == 10 || skill == 5 ? 16 : 4);
        }
        Quaternion upper = trunk * Quaternion.Euler(-raise * raiseScale + walk * side * (boss ? 16 : 29) + flail + strike, side * (spread * 0.25f) + strike, side * (spread + raise * 0.28f + flail));
        Arm(arm, shoulder, upper, Quaternion.Euler(-bend + walk * side * 8f, 0f, side * bend * 0.18f), Quaternion.Euler(-hit * 17f + flail - strike * 0.65f, side * flail, side * walk * 7f));
      }
      // While the boss is folded, its light and mouth stay off and the skin hides once nearly
      // gone.
      if (boss && folded < 0.95f)
      {
        faceLight.enabled = false;
        skin.enabled = folded > 0.18f;
        if (gape) gape.gameObject.SetActive(false);
      }
      // One footstep per beat change while pacing above 0.43 and within 25 units for the boss or 9
      // for the small form; beat 0 uses ankle 6, beat 1 ankle 9.
      if (pace > 0.43f && beat != footBeat)
      {
        if (distance < (boss ? 25 : 9))
        {
          int leg = 4 + beat * 3;
          Fx.Step(body.TransformPoint(joints[leg + 2].localPosition), boss && !small);
        }
      }
      // Updated even without a step, so a beat change while slow or far never fires late.
      footBeat = beat;
    }

    /// <summary>
    /// Death pose for progress u in 0..1, writing every joint without Pose: sag runs 0 to 0.42,
    /// slump 0.18 to 0.68, sink 0.68 to 1. At u = 1 the body is 1.0 * size lower and scaled to 62%,
    /// the cap to 75%.
    /// </summary>
    internal void Collapse(float u)
    {
      float sag = Smooth(0f, 0.42f, u);
      float slump = Smooth(0.18f, 0.68f, u);
      float sink = Smooth(0.68f, 1f, u);
      body.localPosition = Vector3.down * size * (0.08f * sag + 0.12f * slump + 0.8f * sink);
      Quaternion trunk = Quaternion.Euler(18f * sag + 32f * slump, 0f, 19f * slump);
      Joint(0, pivots[0], trunk);
      Joint(1, Around(pivots[1], pivots[0], trunk), trunk * Quaternion.Euler(12f * sag + 8f * slump, 0f, 8f * slump));
      Joint(2, Around(pivots[2], pivots[0], trunk), trunk);
      Joint(3, Around(pivots[3], pivots[0], trunk), trunk);
      if (boss)
      {
        // Jaw and brows stay rigid with the trunk.
        for (int i = 16; i < 19; i++) Joint(i, Around(pivots[i], pivots[0], trunk), trunk);
      }
      for (int s = 0; s < 2; s++)
      {
        int leg = 4 + s * 3;
        int arm = 10 + s * 3;
        float side = s == 0 ? -1 : 1;
        // The hip drops and the foot rises by sag, so the knees buckle.
        Leg(leg, pivots[leg] - Vector3.up * 0.09f * sag, pivots[leg + 2] + Vector3.up * 0.08f * sag, trunk, side);
        Arm(arm, Around(pivots[arm], pivots[0], trunk), trunk * Quaternion.Euler(31f * slump, 0f, side * 14f * slump), Quaternion.Euler(-25f * sag, 0f, 0f), Quaternion.identity);
      }
      joints[1].localScale = Vector3.one * (1f - 0.25f * sink);
      body.localScale = Vector3.one * (size * (1f - 0.38f * sink));
    }

    /// <summary>
    /// Spawns a separate holder at p with a new rig at detail level 1 and hands it to Wither; on
    /// failure the holder is destroyed and the exception goes to Plugin.Error instead of being
    /// rethrown.
    /// </summary>
    internal static void Fall(Vector3 p, bool boss)
    {
      GameObject holder = new GameObject("Wither");
      holder.transform.position = p;
      try
      {
        Rig rig = Create(holder.transform, boss, 0f);
        rig.SetLOD(1);
        holder.AddComponent<Wither>().Init(rig, boss);
      }
      catch (Exception ex)
      {
        UnityEngine.Object.Destroy(holder);
        Plugin.Error(ex);
      }
    }
  }
}
