/*
 * Hides trees around a boss and brings them back later, builds procedural root and mushroom
 * meshes, runs a walled ring arena with effects and an on-screen panel, and gathers sound clips
 * from the scene's prefabs. Grove's owner writes cut tree positions into boss.Data, and other
 * clients replay them through Sync a few at a time. A static reference-counted table lets several
 * Grove instances share one hidden tree until the last of them calls Restore. Wall is a networked
 * prefab registered once into ZNetScene, and a birth time stored on its ZDO drives its lifetime.
 * Meshes and materials are built on first use and then shared.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace EvreRia.Nature {
    /// <summary>
    /// One instance per boss, tracking the trees this boss hid so Restore undoes only its own share
    /// of the shared hide counts.
    /// </summary>
    internal sealed class Grove {
        private readonly Brain boss;
        private int synced;
        private float retry;
        /// <summary>
        /// A tree enters this set at most once, so each Grove raises a tree's shared count only
        /// once.
        /// </summary>
        private readonly HashSet<TreeBase> local = new HashSet<TreeBase>();
        /// <summary>
        /// Static across all Grove instances: maps each hidden tree to the Stump holding what was
        /// switched off, with a count of the Groves using it.
        /// </summary>
        private static readonly Dictionary<TreeBase, Stump> removed = new Dictionary<TreeBase, Stump>();
        internal Grove(Brain b) { boss = b; }

        /// <summary>
        /// Only the first Grove to hide a tree builds the Stump and plays the felling effect; later
        /// Groves just raise users. Null trees and trees already in local are ignored.
        /// </summary>
        void Hide(TreeBase tree) {
            if (!tree || !local.Add(tree)) return;
            if (!removed.TryGetValue(tree, out Stump s)) {
                s = removed[tree] = new Stump(tree);
                if (Plugin.Graphics) Fx.Timber(tree.transform.position);
            }
            s.users++;
        }

        /// <summary>
        /// Owner only: finds trees near p, appends their positions after the existing entries as
        /// br_tree0, br_tree1 and so on in boss.Data, and hides them locally.
        /// </summary>
        internal void Cut(Vector3 p, float radius) {
            if (!boss.boss || !boss.Valid || !boss.view.IsOwner()) return;
            int count = boss.Data.GetInt("br_trees", 0);
            foreach (Collider c in Physics.OverlapSphere(p, radius, ~0, QueryTriggerInteraction.Collide)) {
                // count starts from the saved total, so the stored list holds at most 160 entries
                // across all calls.
                if (count >= 160) break;
                TreeBase t = c.GetComponentInParent<TreeBase>();
                // Skipping trees already in local keeps this Grove from storing one position
                // twice; trees under a Piece are left alone.
                if (!t || local.Contains(t) || t.GetComponentInParent<Piece>()) continue;
                Vector3 tp = t.transform.position;
                // A tree whose collider touches the sphere but whose position lies more than a
                // metre past radius, by Brain.Flat, stays standing.
                if (Brain.Flat(tp, p) > radius + 1f) continue;
                boss.Data.Set("br_tree" + count++, tp);
                Hide(t);
            }
            // The total is written only when it grew, so a call that found nothing writes no data.
            if (count != boss.Data.GetInt("br_trees", 0)) boss.Data.Set("br_trees", count);
        }

        /// <summary>
        /// Mirrors the owner's stored positions, handling at most four entries per call; ten
        /// entries take three calls (4, 4, 2).
        /// </summary>
        internal void Sync() {
            int count = boss.Data.GetInt("br_trees", 0);
            if (synced >= count) {
                // Once caught up, it restarts from entry 0 every 6 seconds while fewer trees are
                // hidden here than stored, giving unmatched entries another try.
                if (Time.time < retry || count == 0 || local.Count >= count) return;
                retry = Time.time + 6f; synced = 0;
            }
            for (int i = 0; i < 4 && synced < count; i++) {
                Vector3 p = boss.Data.GetVec3("br_tree" + synced++, Vector3.zero);
                if (p == Vector3.zero) continue;
                Collider[] cs = Physics.OverlapSphere(p + Vector3.up, 2.3f, ~0, QueryTriggerInteraction.Collide);
                for (int j = 0; j < cs.Length; j++) {
                    TreeBase t = cs[j].GetComponentInParent<TreeBase>();
                    // The sphere sits one metre above the stored point, and only a tree within
                    // 0.36 of that point is hidden, so neighbours caught by the sphere stay
                    // standing.
                    if (t && Vector3.Distance(t.transform.position, p) < 0.36f) Hide(t);
                }
                // A tree another Grove already hid has its colliders off, so the sphere misses it;
                // it is found in the shared table instead.
                foreach (TreeBase t in removed.Keys) if (t && Vector3.Distance(t.transform.position, p) < 0.36f) Hide(t);
            }
        }

        /// <summary>
        /// Lowers the shared count of each tree this Grove hid; a Stump is returned and its entry
        /// removed only when no Grove still uses it.
        /// </summary>
        internal void Restore() {
            foreach (TreeBase t in local) {
                if (removed.TryGetValue(t, out Stump s) && --s.users <= 0) {
                    removed.Remove(t); s.Return();
                    // The burst shows only if the tree still exists and the local player is within
                    // 35 metres.
                    if (t && Plugin.Graphics && Player.m_localPlayer && Vector3.Distance(t.transform.position, Player.m_localPlayer.transform.position) < 35f)
                        Fx.Burst(t.transform.position, 2f, 14);
                }
            }
            // local becomes empty while br_trees keeps its value, so a later Sync may rescan and
            // hide the stored trees again once its retry is due.
            local.Clear();
        }

        /// <summary>
        /// Records only the renderers and colliders that were on, so Return re-enables exactly
        /// those and leaves parts that were already off untouched.
        /// </summary>
        sealed class Stump {
            internal int users;
            internal readonly List<Renderer> leaves = new List<Renderer>();
            internal readonly List<Collider> trunk = new List<Collider>();
            internal Stump(TreeBase tree) {
                foreach (Renderer r in tree.GetComponentsInChildren<Renderer>(true))
                    if (r.enabled) { leaves.Add(r); r.enabled = false; }
                foreach (Collider c in tree.GetComponentsInChildren<Collider>(true))
                    if (c.enabled) { trunk.Add(c); c.enabled = false; }
            }
            internal void Return() {
                foreach (Renderer r in leaves) if (r) r.enabled = true;
                foreach (Collider c in trunk) if (c) c.enabled = true;
            }
        }
    }

    internal static class RootVisual {
        static Mesh mesh;
        static Material mat;

        /// <summary>
        /// Builds one mesh of seven tapered tubes arcing outward and upward from the origin, each
        /// with 12 rings of 11 vertices. The last vertex of a ring repeats the first so U runs from
        /// 0 to 1, giving 924 vertices in all.
        /// </summary>
        static Mesh Build() {
            var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            const int rays = 7;
            for (int ray = 0; ray < rays; ray++) {
                float tau = ray * 2.399963f;
                Vector3 outDir = new Vector3(Mathf.Cos(tau), 0f, Mathf.Sin(tau));
                Vector3 side = Vector3.Cross(Vector3.up, outDir);
                int start = v.Count;
                const int L = 11, C = 10;
                for (int s = 0; s <= L; s++) {
                    float f = s / (float)L;
                    // Outward distance grows linearly with f, height follows 1.85·sin(1.7f), and a
                    // sideways wobble grows with f. ray % 3 gives three length and height
                    // variants: for ray 0 at f = 1 the centre is 0.82 out and about 1.83 up.
                    Vector3 centre = outDir * (0.12f + f * (0.7f + 0.12f * (ray % 3))) + Vector3.up * (1.85f * Mathf.Sin(f * 1.7f) * (1f - .10f * (ray % 3))) + side * (0.12f * Mathf.Sin(f * 5f + ray) * f);
                    // Tapers from 0.178 at the base to 0.008 at the tip, so the tube never shrinks
                    // to a point.
                    float radius = 0.17f * Mathf.Pow(1f - f, 0.7f) + 0.008f;
                    // The derivative of the centre path in f without the wobble term, since 3.145
                    // is 1.85 × 1.7. Each ring lies in the plane of side and normal, across the
                    // path.
                    Vector3 tangent = (outDir * (0.7f + 0.12f * (ray % 3)) + Vector3.up * (3.145f * Mathf.Cos(f * 1.7f) * (1f - .10f * (ray % 3)))).normalized;
                    Vector3 normal = Vector3.Cross(side, tangent).normalized;
                    for (int c = 0; c <= C; c++) {
                        float a = c * Mathf.PI * 2f / C;
                        v.Add(centre + radius * (side * Mathf.Cos(a) + normal * Mathf.Sin(a)));
                        u.Add(new Vector2(c / (float)C, f));
                        if (s > 0 && c > 0) {
                            int d = start + s * (C + 1) + c;
                            // For vertex d at ring s and column c, the quad joins d - 1, d - C - 1
                            // and d - C - 2, the neighbours in the previous column and ring, as
                            // two triangles.
                            t.AddRange(new[] { d - C - 2, d - 1, d, d - C - 2, d, d - C - 1 });
                        }
                    }
                }
            }
            Mesh built = new Mesh { name = "Mycelial roots" };
            built.SetVertices(v); built.SetUVs(0, u); built.SetTriangles(t, 0); built.RecalculateNormals(); built.RecalculateBounds();
            built.hideFlags = HideFlags.DontUnloadUnusedAsset; return built;
        }

        /// <summary>
        /// Falls back to a second shader and returns null if neither is usable. Attach then creates
        /// nothing and tries again on its next call.
        /// </summary>
        static Material MakeMaterial() {
            Shader shader = Shader.Find("Legacy Shaders/Diffuse");
            if (!Rig.UsableShader(shader)) shader = Shader.Find("Custom/Creature");
            if (!Rig.UsableShader(shader)) return null;
            Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, true);
            for (int x = 0; x < 128; x++)
                for (int y = 0; y < 128; y++) {
                    float n = Mathf.PerlinNoise(x * .15f, y * .055f), e = Mathf.Pow(Mathf.Abs(Mathf.Sin(x * .41f + n * 3f)), 4f);
                    t.SetPixel(x, y, Color.Lerp(new Color(.15f, .081f, .055f), new Color(.52f, .38f, .19f), n * .6f + e * .4f));
                }
            // Builds mipmaps and drops the CPU copy of the pixels, so the texture can no longer be
            // read or edited.
            t.Apply(true, true);
            Material m = new Material(shader) { mainTexture = t, hideFlags = HideFlags.DontUnloadUnusedAsset };
            // A _Cull value of 0 turns back-face culling off where the shader has that property.
            if (m.HasProperty("_Cull")) m.SetFloat("_Cull", 0f);
            return m;
        }

        /// <summary>
        /// Adds a child at the parent's origin showing the shared root mesh, creating mesh and
        /// material on first use; returns null when no material can be made.
        /// </summary>
        internal static Transform Attach(Transform parent) {
            if (!mesh) mesh = Build();
            if (!mat) mat = MakeMaterial();
            if (!mat) return null;
            GameObject go = new GameObject("BR Root eruption");
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go.transform;
        }
    }

    /// <summary>
    /// Local scene part of the ring arena: blocking posts with optional mushroom caps, ground
    /// effects timed by Brain.Safe, and an IMGUI panel. The ring stays in the scene until Close.
    /// </summary>
    internal sealed class TrialView {
        private const int Posts = 40;
        private readonly Vector3 center;
        private float next;
        private readonly GameObject ring = new GameObject("Mykorr • last circle");
        private readonly Transform[] caps = new Transform[Posts];
        private int stage = -1; private int warning = -1;
        internal TrialView(Vector3 c) {
            center = c; ring.transform.position = c;
            for (int i = 0; i < Posts; i++) {
                Quaternion rot = Quaternion.Euler(0f, i * 360f / Posts, 0f);
                // Posts stand every 9 degrees on a 15-metre circle, dropped onto the ground by
                // Brain.Floor, with their forward axis pointing away from the centre.
                Vector3 p = c + rot * Vector3.forward * Brain.Radius; Brain.Floor(ref p);
                GameObject tree = new GameObject("Palisade"); tree.transform.SetParent(ring.transform, false);
                tree.transform.position = p; tree.transform.rotation = rot;
                int layer = LayerMask.NameToLayer("static_solid"); if (layer >= 0) tree.layer = layer;
                // Neighbouring posts are about 2.36 m apart (2π × 15 / 40), so 2.68-wide boxes
                // overlap with no gap. At 32 tall centred 3 up, each box spans 13 below to 19
                // above its post.
                var col = tree.AddComponent<BoxCollider>(); col.size = new Vector3(2.68f, 32f, 1.35f); col.center = Vector3.up * 3f;
                if (Plugin.Graphics) caps[i] = Wall.Mushroom(tree.transform, 5.7f + .48f * Mathf.Sin(i * 2.7f));
            }
        }
        /// <summary>
        /// Call every frame. It raises the caps during the first three seconds, then plays the
        /// bell, warning and boundary effects at most every 0.47 seconds.
        /// </summary>
        internal void Frame(float age, int left) {
            if (!Plugin.Graphics) return;
            // Caps rise from 14 metres down in groups of five, 0.11 s apart, each over one second:
            // cap 4 starts at 0.44 s and is fully up at 1.44 s.
            if (age < 3f)
                for (int i = 0; i < Posts; i++) if (caps[i]) caps[i].localPosition = Vector3.down * (14f * (1f - Mathf.SmoothStep(0f, 1f,
                                         Mathf.Clamp01(age - (i % 5) * .11f))));
            if (Time.time < next) return; next = Time.time + .47f;
            float radius = Brain.Safe(age);
            // A bell plays when the safe radius enters a new whole metre, flagged true when that
            // metre is 15.
            if (stage != (int)radius) { stage = (int)radius; Fx.Bell(center, stage == Brain.Radius); }
            // From age 2 a 6-second cycle runs, and in its last 1.45 s a warning front from 2 m
            // inside the radius out to the radius shows, at most once per whole-metre stage.
            if (radius > 0f && age > 2f && Mathf.Repeat(age - 2f, 6f) > 4.55f && warning != stage) {
                warning = stage; Fx.Front(center, Mathf.Max(0f, radius - 2f), radius, true);
            }
            // The boundary front covers the safe radius out to the 15-metre wall, or a thin band
            // from 14.4 when the radius is 15 or more.
            if (radius < Brain.Radius) Fx.Front(center, radius, Brain.Radius, false); else Fx.Front(center, 14.4f, Brain.Radius, false);
        }
        /// <summary>
        /// Destroy only takes effect at the end of the frame, so deactivating first removes the
        /// posts and colliders at once.
        /// </summary>
        internal void Close() { if (ring) { ring.SetActive(false); UnityEngine.Object.Destroy(ring); } }
        /// <summary>
        /// IMGUI calls, so this must run from OnGUI. It shows left out of 10, the seconds left of a
        /// 50-second closure, the safe radius and a shrinking bar.
        /// </summary>
        internal void Hud(float age, int left) {
            // The panel is 57% of the screen width, at most 490 pixels, and centred: on a
            // 1920-wide screen it starts at x = 715.
            float w = Mathf.Min(Screen.width * .57f, 490f), x=(Screen.width-w)*.5f, y=Screen.height*.135f;
            Color old = GUI.color; GUI.color = new Color(.055f,.036f,.013f,.94f);
            GUI.DrawTexture(new Rect(x,y,w,54f), Texture2D.whiteTexture);
            var style = new GUIStyle(GUI.skin.label){alignment=TextAnchor.MiddleCenter,fontStyle=FontStyle.Bold,fontSize=16};
            GUI.color = new Color(1f,.85f,.48f);
            GUI.Label(new Rect(x,y,w,25f), "THE LAST CIRCLE    •    SPORELINGS   "+left+" / 10", style);
            // At age 20 the panel reads 30 s and the bar fills 60% of its track; under 12 s the
            // text turns orange-red.
            float closure=Mathf.Max(0f,50f-age); style.fontSize=13; GUI.color=closure<12f?new Color(1f,.44f,.25f):new Color(.72f,1f,.54f);
            GUI.Label(new Rect(x,y+21f,w,23f), "Closure   "+Mathf.CeilToInt(closure)+" s      •      Safe radius   "+Brain.Safe(age)+" m", style);
            GUI.DrawTexture(new Rect(x+8f,y+46f,(w-16f)*Mathf.Clamp01(closure/50f),4f),Texture2D.whiteTexture); GUI.color=old;
        }
    }

    /// <summary>
    /// A temporary networked barrier whose visuals rise, block, sink and are removed on a schedule
    /// timed from a birth stamp on its ZDO, so every client follows the same schedule.
    /// </summary>
    public sealed class Wall : MonoBehaviour {
        internal const string Prefab = "BR_MyceliumWall";
        static Mesh stem, cap;
        static Material bark, crown;
        ZNetView view; BoxCollider barrier; Transform visual;
        bool emerged;

        /// <summary>
        /// Adds the prefab once to ZNetScene's private name-hash table and prefab list; a later
        /// call finds the hash and returns.
        /// </summary>
        internal static void Register(ZNetScene scene, Transform root) {
            var dict = (Dictionary<int, GameObject>)AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene);
            int hash = Plugin.Hash(Prefab); if (dict.ContainsKey(hash)) return;
            // Built inactive, so the added components do not Awake while the prefab is being set
            // up.
            GameObject go = new GameObject(Prefab); go.SetActive(false); go.transform.SetParent(root, false);
            int layer = LayerMask.NameToLayer("static_solid"); if (layer >= 0) go.layer = layer;
            ZNetView nv = go.AddComponent<ZNetView>(); AccessTools.Field(typeof(ZNetView), "m_persistent")?.SetValue(nv, true);
            BoxCollider col = go.AddComponent<BoxCollider>(); col.center = new Vector3(0f, 1.4f, 0f); col.size = new Vector3(1.27f, 2.8f, 1.05f);
            // The collider starts off, and Update enables it only during the blocking window.
            col.enabled = false;
            go.AddComponent<Wall>(); go.SetActive(true); dict.Add(hash, go); scene.m_prefabs.Add(go);
        }

        /// <summary>
        /// Places a wall at p facing direction and stamps its birth in milliseconds of Brain.Now.
        /// It does nothing if the prefab was never registered.
        /// </summary>
        internal static void Spawn(Vector3 p, Vector3 direction) {
            GameObject prefab = ZNetScene.instance.GetPrefab(Prefab); if (!prefab) return;
            GameObject built = UnityEngine.Object.Instantiate(prefab, p, Quaternion.LookRotation(direction, Vector3.up));
            ZNetView n = built.GetComponent<ZNetView>(); if (n && n.IsValid()) n.GetZDO().Set("br_wall_birth", (long)(Brain.Now * 1000d));
        }

        /// <summary>
        /// Sweeps a profile of (radius, height) points around the vertical axis in 28 steps, with a
        /// 29th vertex closing the seam. top selects the cap profile, which flares to radius 1;
        /// otherwise the stem profile, with a wide base and a flared top.
        /// </summary>
        static Mesh Surface(bool top) {
            Vector2[] rings = top ? new Vector2[]{ new Vector2(.04f,0f), new Vector2(.53f,-.06f), new Vector2(.91f,0f),
                new Vector2(1f,.1f), new Vector2(.93f,.25f), new Vector2(.68f,.47f), new Vector2(.3f,.59f), new Vector2(.008f,.62f)}
                : new Vector2[]{ new Vector2(.48f,0f), new Vector2(.28f,.16f), new Vector2(.23f,.85f), new Vector2(.31f,1.5f), new Vector2(.42f,1.86f), new Vector2(.015f,1.95f)};
            const int N = 28; var v = new List<Vector3>(); var u = new List<Vector2>(); var t = new List<int>();
            for (int r = 0; r < rings.Length; r++) {
                for (int i = 0; i <= N; i++) {
                    float a = Mathf.PI * 2f * i / N;
                    // Radius wobbles ±4.5% in five lobes and height ±0.035 in seven ripples,
                    // shifted per ring.
                    float lobe = rings[r].x * (1f + .045f * Mathf.Sin(a * 5f + r * .7f));
                    v.Add(new Vector3(Mathf.Cos(a) * lobe, rings[r].y + .035f * Mathf.Sin(a * 7f + r), Mathf.Sin(a) * lobe));
                    u.Add(new Vector2(i / (float)N, r / (float)(rings.Length - 1)));
                    if (r > 0 && i > 0) { int d = r * (N + 1) + i; t.AddRange(new[] { d - N - 2, d - 1, d, d - N - 2, d, d - N - 1 }); }
                }
            }
            Mesh m = new Mesh { name = top ? "Wall cap" : "Wall stem" }; m.SetVertices(v); m.SetUVs(0, u); m.SetTriangles(t, 0);
            m.RecalculateNormals(); m.RecalculateBounds(); return m;
        }

        /// <summary>
        /// Throws when neither shader is usable. Start catches and logs this; a call through
        /// Mushroom passes it on to that method's caller.
        /// </summary>
        static Material Mat(bool top) {
            Shader shader = Shader.Find("Legacy Shaders/Diffuse");
            if (!Rig.UsableShader(shader)) shader = Shader.Find("Custom/Creature");
            if (!Rig.UsableShader(shader)) throw new System.Exception("Wall shader missing");
            Texture2D t = new Texture2D(128,128,TextureFormat.RGBA32,true);
            for (int x=0;x<128;x++) for(int y=0;y<128;y++) {
                float n=Mathf.PerlinNoise(x*.061f,y*.09f), e=Mathf.Pow(Mathf.Abs(Mathf.Sin(x*.34f+n*4f)),3f);
                Color c = top ? Color.Lerp(new Color(.29f,.055f,.095f),new Color(.79f,.31f,.16f),n)
                              : Color.Lerp(new Color(.18f,.14f,.09f),new Color(.53f,.48f,.28f),n*.7f+e*.3f);
                // Rows below 32 map to V under 0.25, which covers cap rings 0 and 1 (V 0 and about
                // 0.14), the underside, giving it a paler gill colouring.
                if (top&&y<32) c=Color.Lerp(new Color(.27f,.15f,.08f),new Color(.78f,.64f,.37f),e);
                t.SetPixel(x,y,c);
            }
            t.Apply(true,true); return new Material(shader){mainTexture=t};
        }

        static void Part(Transform parent, Mesh mesh, Material mat, Vector3 pos, Vector3 scale, Quaternion rot) {
            GameObject go=new GameObject("Fungal growth"); go.transform.SetParent(parent,false); go.transform.localPosition=pos; go.transform.localScale=scale; go.transform.localRotation=rot;
            go.AddComponent<MeshFilter>().sharedMesh=mesh; go.AddComponent<MeshRenderer>().sharedMaterial=mat;
        }

        /// <summary>
        /// Puts a stem and cap under a new pivot and returns the pivot so callers can move them
        /// together. size sets the height; above 2 the girth is much wider and a second, tilted cap
        /// is added.
        /// </summary>
        internal static Transform Mushroom(Transform parent, float size) {
            if (!stem) stem = Surface(false);
            if (!cap) cap = Surface(true);
            if (!bark) bark = Mat(false);
            if (!crown) crown = Mat(true);
            Transform pivot = new GameObject("Mycelium • sentinel").transform; pivot.SetParent(parent,false);
            float radial = size > 2f ? 1.95f : .44f;
            Part(pivot, stem, bark, Vector3.down*.5f, new Vector3(2.35f*radial,size*1.1f,1.85f*radial), Quaternion.identity);
            // The stem runs from 0.5 down to 1.95 × 1.1 × size, so for size 5.7 its top is near
            // 11.7 while the cap base sits at 10.4, overlapping it.
            Part(pivot, cap, crown, Vector3.up*(size*1.92f-.5f), new Vector3(1.15f*radial,.65f*size,1.14f*radial), Quaternion.identity);
            if (size>2f) Part(pivot, cap, crown, new Vector3(.35f,size*.96f,-.5f), new Vector3(1.35f,1.3f,1.36f), Quaternion.Euler(-14f,0f,9f));
            return pivot;
        }

        /// <summary>
        /// Builds three stems with caps under a child 3 m below the wall's origin, where they wait
        /// until Update raises them. The middle one is tallest; the outer two sit 0.18 back and
        /// lean 9 degrees outward.
        /// </summary>
        void Start() {
            view=GetComponent<ZNetView>(); barrier=GetComponent<BoxCollider>(); if (!view||!view.IsValid()) return;
            if (Plugin.Graphics) try {
                if (!stem) stem=Surface(false); if (!cap) cap=Surface(true); if (!bark) bark=Mat(false); if (!crown) crown=Mat(true);
                visual=new GameObject("Fungal wall visuals").transform; visual.SetParent(transform,false); visual.localPosition=Vector3.down*3f;
                for (int i=0;i<3;i++) { float x=(i-1)*.42f; float h=i==1?1.18f:.91f, z=i==1?0f:.18f; Quaternion tilt=Quaternion.Euler(0f,0f,(1-i)*9f);
                    Part(visual,stem,bark,new Vector3(x,0f,z),new Vector3(.81f,h,.81f),tilt); Part(visual,cap,crown,new Vector3(x,1.85f*h,z),new Vector3(i==1?.78f:.63f,h,i==1?.72f:.59f),tilt);
                }
            } catch(System.Exception e){Plugin.Error(e);}
        }

        /// <summary>
        /// Schedule from the birth stamp: the visuals rise over 0.85 s, the barrier blocks from
        /// 0.72 to 12 s, the visuals sink from 12 to 13.2 s, and the owner destroys the wall from
        /// 13.3 s.
        /// </summary>
        void Update() {
            if (!view||!view.IsValid()||!ZNet.instance) return;
            // A wall without a birth stamp gets one from its owner, and nothing else runs that
            // frame.
            long birthMs=view.GetZDO().GetLong("br_wall_birth",0L); if (birthMs==0L) { if(view.IsOwner())view.GetZDO().Set("br_wall_birth",(long)(Brain.Now*1000d));return; }
            float age=(float)(Brain.Now-birthMs/1000d);
            float surge=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(0f,.85f,age));
            float decay=Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(12f,13.2f,age));
            // The visuals sit 3 × (1 − surge + decay) below: 3 at birth, 0 from 0.85 s to 12 s,
            // and 3 again by 13.2 s.
            if(visual) visual.localPosition=Vector3.down*(3f*(1f-surge+decay));
            barrier.enabled=age>.72f && age<12f;
            // The impact effect plays once per local instance, and only within 1.1 s of birth, so
            // a wall loaded later stays quiet.
            if (!emerged&&age>.12f) { emerged=true; if(Plugin.Graphics&&age<1.1f) Fx.Impact(transform.position,9,1.1f,transform.forward); }
            // The owner removes it through ZNetScene so the removal reaches the other clients.
            if (age>=13.3f&&view.IsOwner()) ZNetScene.instance.Destroy(gameObject);
        }
    }

    /// <summary>
    /// Groups clips from the game's sound prefabs into three sets for effects to pick from at
    /// random.
    /// </summary>
    internal static class NativeSound {
        static readonly List<AudioClip>[] sounds = { new List<AudioClip>(), new List<AudioClip>(), new List<AudioClip>() };

        /// <summary>
        /// Clears and rebuilds the groups on each call, taking clips from AudioSource components
        /// and from the m_audioClips array of components whose type is named ZSFX. Without graphics
        /// it returns at once, before the groups are cleared.
        /// </summary>
        internal static void Cache(ZNetScene scene) {
            if (!Plugin.Graphics) return;
            foreach (List<AudioClip> group in sounds) group.Clear();
            foreach (GameObject prefab in scene.m_prefabs) {
                if (!prefab) continue;
                string n = prefab.name.ToLowerInvariant(); if (!n.StartsWith("sfx_")) continue;
                int group = -1;
                if (n.Contains("troll") || n.Contains("gdking") || n.Contains("abomination")) {
                    if (n.Contains("roar") || n.Contains("alert") || n.Contains("scream") || n.Contains("taunt")) group = 0;
                    else if (n.Contains("attack") || n.Contains("hit") || n.Contains("ground")) group = 1;
                }
                // Tested after the creature names, so a root or breaking-wood name moves a prefab
                // to group 2 even when it matched group 0 or 1.
                if (n.Contains("root") || (n.Contains("wood") && n.Contains("break"))) group = 2;
                // A prefab is skipped once its group already holds 12 clips.
                if (group < 0 || sounds[group].Count >= 12) continue;
                foreach (AudioSource source in prefab.GetComponentsInChildren<AudioSource>(true))
                    if (source.clip && !sounds[group].Contains(source.clip)) sounds[group].Add(source.clip);
                foreach (MonoBehaviour component in prefab.GetComponentsInChildren<MonoBehaviour>(true)) {
                    if (!component || component.GetType().Name != "ZSFX") continue;
                    if (!(AccessTools.Field(component.GetType(), "m_audioClips")?.GetValue(component) is AudioClip[] clips)) continue;
                    foreach (AudioClip clip in clips) if (clip && !sounds[group].Contains(clip) && sounds[group].Count < 12) sounds[group].Add(clip);
                }
            }
            Plugin.Log("[BR Audio] Native optional layers " + sounds[0].Count + "/" + sounds[1].Count + "/" + sounds[2].Count);
        }
        /// <summary>
        /// Returns a random clip from the given group, or null when that group is empty;
        /// Random.Range excludes its upper bound, so the index stays valid.
        /// </summary>
        internal static AudioClip Pick(int group) => sounds[group].Count == 0 ? null : sounds[group][UnityEngine.Random.Range(0, sounds[group].Count)];
    }
}
