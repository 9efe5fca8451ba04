/*
 * Plays branching dialogue from a node graph whose nodes link by integer ids through Next and
 * choice targets, with id 0 meaning no node. DialogueGraph issues ids from a counter and converts
 * to and from indented JSON. DialogueRuntime wraps a host-supplied byte reader and turns empty
 * names and reader exceptions into null. DialoguePlayerComponent loads a graph through that
 * reader, walks it from the entry node, and draws the current line and choices on the world HUD
 * each update. Space, Enter and the digit keys move playback on, and voice clips are loaded once
 * per asset name and cached, including failed loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Lornera.Engine.Core;
using Lornera.Engine.Platform;
using Lornera.Engine.Scene;

namespace Lornera.Engine.Framework;

/// <summary>
/// Node-graph dialogue / cutscene asset: start, line, choice, wait and end nodes, with an authoring API
/// and round-trippable JSON. Loaded at runtime by <see cref="DialoguePlayerComponent"/>.
/// </summary>
public sealed class DialogueGraph
{
    /// <summary>
    /// Kept in insertion order; every id lookup is a linear scan of this list.
    /// </summary>
    public List<DialogueNode> Nodes { get; } = new List<DialogueNode>();

    /// <summary>
    /// Starts at 1 so that 0 stays free as the "no node" value used by StartId, Next and choice
    /// targets.
    /// </summary>
    private int _nextId = 1;

    /// <summary>The node to start from (0 = none authored yet).</summary>
    public int StartId { get; set; }

    public DialogueNode Add(DialogueNodeKind kind, float x = 0f, float y = 0f)
    {
        DialogueNode node = new DialogueNode { Id = _nextId++, Kind = kind, X = x, Y = y };
        Nodes.Add(node);
        // Only the first Start node fills StartId; later Start nodes never replace it.
        if (kind == DialogueNodeKind.Start && StartId == 0) StartId = node.Id; // first start node becomes start
        return node;
    }

    /// <summary>
    /// Returns null for an unknown id, and with duplicate ids the first match in list order wins.
    /// </summary>
    public DialogueNode NodeById(int id) => Nodes.Find(n => n.Id == id);

    /// <summary>Entry node for playback: the start node's <c>Next</c>, or the first non-start node if unset.</summary>
    public int EntryNodeId()
    {
        DialogueNode start = StartId != 0 ? NodeById(StartId) : null;
        // A missing start node or a Next of 0 or less falls back to list order. For example, with
        // Start(1, Next 0), Line(2) and Line(3), the entry is 2; with only Start nodes, or none,
        // the entry is 0.
        if (start != null && start.Next > 0) return start.Next;
        foreach (DialogueNode n in Nodes) if (n.Kind != DialogueNodeKind.Start) return n.Id;
        return 0;
    }

    /// <summary>Node ids unreachable from the entry node.</summary>
    public List<int> Orphans()
    {
        HashSet<int> seen = new HashSet<int>();
        Stack<int> stack = new Stack<int>();
        int entry = EntryNodeId();
        if (entry != 0) stack.Push(entry);
        while (stack.Count > 0)
        {
            int id = stack.Pop();
            // The seen set stops cycles such as 2→3→2 from looping forever.
            if (!seen.Add(id)) continue;
            DialogueNode n = NodeById(id);
            // Targets that name no existing node are skipped, not reported.
            if (n == null) continue;
            if (n.Next > 0) stack.Push(n.Next);
            foreach (DialogueChoice c in n.Choices) if (c.Target > 0) stack.Push(c.Target);
        }
        List<int> orphans = new List<int>();
        // Start nodes are never listed, because the walk begins after them.
        foreach (DialogueNode n in Nodes) if (n.Kind != DialogueNodeKind.Start && !seen.Contains(n.Id)) orphans.Add(n.Id);
        return orphans;
    }

    public string ToJson()
    {
        using MemoryStream ms = new MemoryStream();
        using Utf8JsonWriter w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true });
        w.WriteStartObject();
        w.WriteNumber("startId", StartId);
        w.WriteStartArray("nodes");
        foreach (DialogueNode n in Nodes)
        {
            w.WriteStartObject();
            w.WriteNumber("id", n.Id);
            // Kind is written by enum name, which FromJson parses back.
            w.WriteString("kind", n.Kind.ToString());
            w.WriteNumber("x", n.X);
            w.WriteNumber("y", n.Y);
            w.WriteString("speaker", n.Speaker);
            w.WriteString("text", n.Text);
            w.WriteString("subtitle", n.Subtitle);
            w.WriteString("tts", n.TtsAsset);
            w.WriteNumber("next", n.Next);
            w.WriteStartArray("choices");
            foreach (DialogueChoice c in n.Choices)
            {
                w.WriteStartObject();
                w.WriteString("text", c.Text);
                w.WriteNumber("target", c.Target);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
        // The writer buffers output, so it must be flushed before the stream bytes are read.
        w.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    public static DialogueGraph FromJson(string json)
    {
        // A missing property or a JSON null both yield "", while a non-string value makes
        // GetString throw.
        static string Str(JsonElement e, string p) => e.TryGetProperty(p, out JsonElement v) ? (v.GetString() ?? "") : "";
        DialogueGraph graph = new DialogueGraph();
        using JsonDocument doc = JsonDocument.Parse(json);
        JsonElement root = doc.RootElement;
        int maxId = 0;
        if (root.TryGetProperty("nodes", out JsonElement nodes) && nodes.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement e in nodes.EnumerateArray())
            {
                // Id and kind are required, and GetProperty throws if either is absent. An
                // unrecognised kind name becomes Line.
                DialogueNode n = new DialogueNode
                {
                    Id = e.GetProperty("id").GetInt32(),
                    Kind = Enum.TryParse(e.GetProperty("kind").GetString(), out DialogueNodeKind kind) ? kind : DialogueNodeKind.Line,
                    X = e.TryGetProperty("x", out JsonElement xe) ? xe.GetSingle() : 0f,
                    Y = e.TryGetProperty("y", out JsonElement ye) ? ye.GetSingle() : 0f,
                    Speaker = Str(e, "speaker"),
                    Text = Str(e, "text"),
                    Subtitle = Str(e, "subtitle"),
                    TtsAsset = Str(e, "tts"),
                    Next = e.TryGetProperty("next", out JsonElement ne) ? ne.GetInt32() : 0,
                };
                if (e.TryGetProperty("choices", out JsonElement choices) && choices.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement c in choices.EnumerateArray())
                        n.Choices.Add(new DialogueChoice { Text = Str(c, "text"), Target = c.TryGetProperty("target", out JsonElement te) ? te.GetInt32() : 0 });
                graph.Nodes.Add(n);
                if (n.Id > maxId) maxId = n.Id;
            }
        }
        // StartId is taken as stored and is not checked against the loaded ids.
        graph.StartId = root.TryGetProperty("startId", out JsonElement s) ? s.GetInt32() : 0;
        // Later Add calls continue after the highest loaded id. For example, ids 1, 4 and 7 give a
        // next id of 8, and an empty list gives 1.
        graph._nextId = maxId + 1;
        return graph;
    }
}

/// <summary>Process-static asset-reading hook for dialogue playback.</summary>
public static class DialogueRuntime
{
    /// <summary>Optional asset reader used by <see cref="DialoguePlayerComponent"/> (wired by hosts).</summary>
    public static Func<string, byte[]> ReadAssetBytes { get; set; }

    internal static byte[] Read(string asset)
    {
        if (string.IsNullOrEmpty(asset)) return null;
        // A missing reader, an empty name and a throwing reader all give null.
        try { return ReadAssetBytes?.Invoke(asset); } catch { return null; }
    }
}

/// <summary>
/// Plays a <see cref="DialogueGraph"/> asset: subtitles + choices on the engine HUD, TTS voice line
/// on each node that has one, Space/Enter advance (digit keys pick choices). Trigger cutscenes from
/// gameplay via <c>entity.GetComponent&lt;DialoguePlayerComponent&gt;().Begin()</c>.
/// </summary>
public sealed class DialoguePlayerComponent : ScriptComponent
{
    public string DialogueAsset = "";
    public bool PlayOnStart = true;
    /// <summary>
    /// Subtitle baseline as a fraction of surface height.
    /// </summary>
    public float SubtitleY = 0.86f;

    private DialogueGraph _graph;
    private int _current;
    private bool _active;
    /// <summary>
    /// Keyed by asset name; a failed load is stored as AudioClip.None.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _ttsClips = new Dictionary<string, AudioClip>();

    public bool IsActive => _active;
    public int CurrentNodeId => _current;
    public DialogueNode CurrentNode => _graph?.NodeById(_current);

    public override void OnStart()
    {
        // The result is ignored; Begin tries Load again while the graph is still null.
        Load();
        if (PlayOnStart) Begin();
    }

    /// <summary>Load the configured dialogue asset via the host resolver.</summary>
    public bool Load()
    {
        try
        {
            byte[] bytes = DialogueRuntime.Read(DialogueAsset);
            // A missing asset returns false but keeps any graph already set, whereas a decode or
            // parse failure clears it in the catch.
            if (bytes == null) return false;
            _graph = DialogueGraph.FromJson(RuntimeAssetText.Decode(bytes));
            return true;
        }
        catch { _graph = null; return false; }
    }

    /// <summary>Supply an already-loaded graph (host bypasses the resolver).</summary>
    public void SetGraph(DialogueGraph graph) => _graph = graph;

    public void Begin()
    {
        if (_graph == null && !Load()) return;
        // Each call restarts from the entry node.
        _current = _graph.EntryNodeId();
        // With an entry of 0, EnterNode finds no node and leaves playback inactive.
        _active = _current != 0;
        EnterNode();
    }

    public void Stop() => _active = false;

    private void EnterNode()
    {
        DialogueNode node = CurrentNode;
        // Reaching an End node stops playback without playing its voice line.
        if (node == null || node.Kind == DialogueNodeKind.End) { _active = false; return; }
        if (!string.IsNullOrEmpty(node.TtsAsset)) PlayTts(node.TtsAsset);
    }

    /// <summary>Advance past the current line/wait; a choice node is only left via <see cref="Choose"/>.</summary>
    public void Advance()
    {
        DialogueNode node = CurrentNode;
        if (node == null) { _active = false; return; }
        // A choice node stays current here, so only Choose can leave it.
        if (node.Kind == DialogueNodeKind.Choice) return;
        _current = node.Next;
        // A Next of 0, a dangling id or an End node ends playback here, before EnterNode runs.
        if (_current == 0 || CurrentNode == null || CurrentNode.Kind == DialogueNodeKind.End) _active = false;
        else EnterNode();
    }

    public void Choose(int index)
    {
        DialogueNode node = CurrentNode;
        // Out-of-range indices and calls on non-choice nodes do nothing.
        if (node == null || node.Kind != DialogueNodeKind.Choice || index < 0 || index >= node.Choices.Count) return;
        _current = node.Choices[index].Target;
        if (_current == 0 || CurrentNode == null || CurrentNode.Kind == DialogueNodeKind.End) _active = false;
        else EnterNode();
    }

    public override void OnUpdate(in RenderContext ctx)
    {
        if (!_active || _graph == null) return;
        DialogueNode node = CurrentNode;
        if (node == null) { _active = false; return; }

        Hud2D hud = Entity.World?.Hud;
        if (hud != null)
        {
            float w = ctx.SurfaceWidth, h = ctx.SurfaceHeight;
            float baseY = h * SubtitleY;
            float cx = w * 0.5f;
            // Font size is 3% of surface height but never under 14. For example, a height of 1080
            // gives 32.4, and a height of 400 gives 14.
            float px = MathF.Max(14f, h * 0.03f);
            // The panel covers the middle 80% of the width and is 3.2 font sizes tall, centred on
            // the baseline. At 1920×1080 it spans y 876.96 to 980.64.
            hud.Rect(w * 0.1f, baseY - px * 1.6f, w * 0.8f, px * 3.2f, new Color(0f, 0f, 0f, 0.55f)); // panel
            if (!string.IsNullOrEmpty(node.Speaker))
                hud.Text(node.Speaker, w * 0.12f, baseY - px * 1.3f, px * 0.8f, new Color(0.8f, 0.85f, 1f, 1f), HudAlign.Left);
            // The subtitle takes precedence over the text, and an empty subtitle falls back to it.
            string line = !string.IsNullOrEmpty(node.Subtitle) ? node.Subtitle : node.Text;
            hud.Text(line, cx, baseY, px, Color.White, HudAlign.Center);
            // Choices are numbered from 1 so the label matches the digit key that picks it.
            if (node.Kind == DialogueNodeKind.Choice)
                for (int i = 0; i < node.Choices.Count; i++)
                    hud.Text($"{i + 1}. {node.Choices[i].Text}", cx, baseY + px * (1.4f + i * 1.2f), px * 0.85f,
                        new Color(1f, 0.95f, 0.7f, 1f), HudAlign.Center);
        }

        IInputView input = ctx.Input;
        if (input == null) return;
        if (node.Kind == DialogueNodeKind.Choice)
        {
            // Only the first nine choices respond to keys; any more are drawn but can only be
            // taken via Choose. The return stops after one pick per frame.
            for (int i = 0; i < node.Choices.Count && i < 9; i++)
                if (input.WasPressed(Key.D1 + i)) { Choose(i); return; }
        }
        else if (input.WasPressed(Key.Space) || input.WasPressed(Key.Enter))
        {
            // Pressing Space and Enter in the same frame still advances only once.
            Advance();
        }
    }

    private void PlayTts(string asset)
    {
        if (!_ttsClips.TryGetValue(asset, out AudioClip clip))
        {
            clip = AudioClip.None;
            // A clip is loaded only when the active device is a mixer and the clip data loads;
            // otherwise None is cached and never retried.
            if (AudioSystem.Active is Audio.MixerAudioDevice mixer
                && MusicRuntime.LoadClipData(asset) is Audio.AudioClipData data)
                clip = mixer.LoadClip(data);
            _ttsClips[asset] = clip;
        }
        // Invalid clips, including cached failures, are silently skipped.
        if (clip.IsValid) AudioSystem.Active.Play(clip);
    }

    /// <summary>
    /// Detaching only ends playback; the graph and the clip cache stay in place.
    /// </summary>
    public override void OnDetach() => Stop();
}
