/*
 * Plain data for a dialogue graph: nodes carrying speaker, text, subtitle, speech asset and layout
 * position, plus choices that point at other nodes.
 */
using System.Collections.Generic;

namespace Lornera.Engine.Framework;

public sealed class DialogueChoice
{
    public string Text { get; set; } = "";
    /// <summary>
    /// Target, like DialogueNode.Next, is a plain int; nothing here checks it against any node's
    /// Id.
    /// </summary>
    public int Target { get; set; }
}

public sealed class DialogueNode
{
    public int Id { get; set; }
    public DialogueNodeKind Kind { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public string Speaker { get; set; } = "";
    public string Text { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string TtsAsset { get; set; } = "";
    public int Next { get; set; }
    public List<DialogueChoice> Choices { get; } = new();
}
