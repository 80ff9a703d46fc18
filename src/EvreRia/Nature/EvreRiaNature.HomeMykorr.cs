/*
 * Runs each decoration on clients with graphics. Within 65 units it lazily builds a Rig and a 3D
 * AudioSource. It steps through the eight Lines on a 42-second schedule offset by the ZDO seed,
 * playing each line's voice clip and moving the mouth. LateUpdate sets line, distance and cam, and
 * OnGUI reads them to draw the spoken line as a caption within 10 units. Any exception sets failed
 * and hides the rig for good.
 */
using System;
using System.IO;
using UnityEngine;

namespace EvreRia.Nature;

public sealed class HomeMykorr : MonoBehaviour
{
    /// <summary>
    /// Each line's index names its voice file, index.pcm.
    /// </summary>
    internal static readonly string[] Lines =
    {
        "I used to be a boss. Now I am furniture.", "Nice house. Terrible soil.", "Stop staring at my cap.",
        "I demand a throne. And compost.", "You call that mushroom soup?", "I am not a chair.",
        "The forest remembers. Especially the rent.", "Finally, a roof. Too much sun out there."
    };

    private static GUIStyle style;
    /// <summary>
    /// This cache is shared by every instance, and each clip is loaded on first use.
    /// </summary>
    private static readonly AudioClip[] clips = new AudioClip[Lines.Length];
    private ZNetView view;
    private Rig rig;
    private AudioSource voice;
    private Camera cam;
    private long played = long.MinValue;
    private int line = -1;
    private float distance = 999f;
    private bool failed;
    private float nextCamera;

    private static AudioClip Clip(int index)
    {
        if (clips[index]) return clips[index];
        var raw = File.ReadAllBytes(Path.Combine(Plugin.Assets, "Voice", index + ".pcm"));
        var samples = new float[raw.Length / 2];
        // The raw data is signed 16-bit little-endian mono at 24000 Hz. For example, bytes 0x00,
        // 0x40 give 16384 and sample 0.5. A missing file throws, which LateUpdate catches and sets
        // failed.
        for (var i = 0; i < samples.Length; i++) samples[i] = (short)(raw[i * 2] | raw[i * 2 + 1] << 8) / 32768f;
        var result = AudioClip.Create("Mini Mykorr " + index, samples.Length, 1, 24000, false);
        result.SetData(samples, 0);
        return clips[index] = result;
    }

    private void Start()
    {
        view = GetComponent<ZNetView>();
        if (!Plugin.Graphics) enabled = false;
    }

    private void LateUpdate()
    {
        // line is cleared every frame, so the caption shows only while a line is assigned.
        line = -1;
        if (failed || !view || !view.IsValid() || !ZNet.instance || !Player.m_localPlayer) return;
        var position = transform.position;
        var player = Player.m_localPlayer.transform.position;
        distance = Vector3.Distance(position, player);
        if (distance > 65f)
        {
            if (rig != null) rig.Hide();
            if (voice && voice.isPlaying) voice.Stop();
            return;
        }
        var zdo = view.GetZDO();
        var birth = zdo.GetLong("br_birth", 0);
        // age is the seconds since birth, never negative. Without a birth value it is
        // Brain.Now.
        var age = birth == 0 ? Brain.Now : Math.Max(0, Brain.Now - birth / 1000.0);
        try
        {
            if (rig == null)
            {
                rig = Rig.Create(transform, true, Companion.Height);
                voice = gameObject.AddComponent<AudioSource>();
                voice.playOnAwake = false;
                voice.spatialBlend = 1f;
                voice.minDistance = 1.5f;
                voice.maxDistance = 12f;
                voice.rolloffMode = AudioRolloffMode.Linear;
            }
            var seed = zdo.GetInt("br_home_seed", 1);
            // Example: at age 8, clock is 42, turn is 1 and cycle is 0, so the first line starts 8
            // s after placing. With seed 13 the line is (1 + 5 + 8) % 8 = 6. Speech happens only
            // in the first 5.5 s of each cycle and within 12 units.
            var clock = age + 34.0;
            var turn = (long)(clock / 42.0);
            var cycle = clock - turn * 42.0;
            var assigned = (int)((turn % Lines.Length + seed % Lines.Length + Lines.Length) % Lines.Length);
            var mouth = 0f;
            if (cycle < 5.5 && distance < 12f)
            {
                var source = Clip(assigned);
                var duration = source.length;
                if (cycle < duration + 0.65)
                {
                    line = assigned;
                    // The mouth opens over the first 0.2 s and closes over the last 0.2 s of the
                    // clip. The caption stays for 0.65 s more.
                    mouth = cycle < duration ? Mathf.Clamp01((float)cycle * 5f) * Mathf.Clamp01((duration - (float)cycle) * 5f) : 0f;
                    // played allows one playback per turn. The 0.8 limit stops a line from
                    // starting partway through when the player walks into range.
                    if (played != turn && cycle < 0.8)
                    {
                        played = turn;
                        voice.PlayOneShot(source, 0.55f);
                    }
                }
            }
            rig.talk = mouth;
            rig.gaze = distance < 8f ? (player + Vector3.up * 1.35f - position - Vector3.up * .75f).normalized : Vector3.zero;
            rig.Pose(0, 0f, (float)Math.Min(10.0, age), 1f, distance);
            // Camera.main is refreshed at most every 0.8 s.
            if (distance < 12f && Time.unscaledTime >= nextCamera)
            {
                cam = Camera.main;
                nextCamera = Time.unscaledTime + 0.8f;
            }
        }
        catch (Exception ex)
        {
            failed = true;
            if (rig != null) rig.Hide();
            Plugin.Error(ex);
        }
    }

    private void OnGUI()
    {
        if (line < 0 || distance > 10f || !cam || Event.current.type != EventType.Repaint) return;
        var world = cam.WorldToScreenPoint(transform.position + Vector3.up * 1.35f);
        if (world.z <= 0 || world.x < 0 || world.x > Screen.width || world.y < 0 || world.y > Screen.height) return;
        style ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, fontSize = 16, fontStyle = FontStyle.Bold, wordWrap = true };
        var width = Mathf.Min(440f, Screen.width * .8f);
        var x = Mathf.Clamp(world.x - width * .5f, 0, Screen.width - width);
        // GUI coordinates start at the top left and screen points at the bottom left, so y is
        // flipped. The box sits 54 units above the anchor.
        var y = Screen.height - world.y - 54f;
        var bounds = new Rect(x, y, width, 54f);
        var old = GUI.color;
        GUI.color = new Color(0, 0, 0, .9f);
        // A dark copy offset by 1 and 2 is drawn first as a shadow.
        GUI.Label(new Rect(x + 1, y + 2, width, 54f), Lines[line], style);
        GUI.color = new Color(.91f, 1f, .69f);
        GUI.Label(bounds, Lines[line], style);
        GUI.color = old;
    }
}
