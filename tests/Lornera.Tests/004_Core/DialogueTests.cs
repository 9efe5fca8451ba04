/*
 * Builds a small guard dialogue: a start, a spoken line, a two-way choice, an end, a retry line
 * that loops back to the choice, and one unconnected line. The tests check the graph's JSON round
 * trip, its entry and orphan detection, and next-id allocation. They also play the graph through a
 * dialogue component that writes to the world's HUD.
 */
using Lornera.Engine.Framework;

namespace Lornera.Tests.Framework;

public class DialogueTests
{
    private static DialogueGraph Authored()
    {
        var graph = new DialogueGraph();
        var start = graph.Add(DialogueNodeKind.Start);
        var hello = graph.Add(DialogueNodeKind.Line);
        hello.Speaker = "Guard";
        hello.Text = "Halt!";
        var ask = graph.Add(DialogueNodeKind.Choice);
        ask.Text = "Who goes there?";
        var end = graph.Add(DialogueNodeKind.End);
        var again = graph.Add(DialogueNodeKind.Line);
        again.Text = "Try again.";
        start.Next = hello.Id;
        hello.Next = ask.Id;
        ask.Choices.Add(new DialogueChoice { Text = "A friend", Target = end.Id });
        ask.Choices.Add(new DialogueChoice { Text = "Nobody", Target = again.Id });
        again.Next = ask.Id;
        // Nothing points at this node, so Orphans must report it.
        graph.Add(DialogueNodeKind.Line);              // unreachable
        return graph;
    }

    [Fact]
    public void DialogueGraphRoundTripsThroughJsonAndFindsOrphans()
    {
        var graph = DialogueGraph.FromJson(Authored().ToJson());
        Assert.Equal(6, graph.Nodes.Count);
        Assert.Equal(2, graph.EntryNodeId());
        Assert.Equal("Nobody", graph.NodeById(3).Choices[1].Text);
        Assert.Equal(new[] { 6 }, graph.Orphans());
        // After loading, the next id continues past the highest loaded id, 6, so it is 7.
        Assert.Equal(7, graph.Add(DialogueNodeKind.Line).Id);
    }

    [Fact]
    public void DialoguePlayerShowsLinesOnTheHudAndFollowsChoices()
    {
        var world = new World();
        var player = world.CreateEntity("Guard").Add<DialoguePlayerComponent>();
        player.PlayOnStart = false;
        player.SetGraph(Authored());
        player.Begin();
        Assert.True(player.IsActive);

        // The update gets null device arguments and an 800x600 size. That is enough for the player
        // to put the current line's text and its speaker into the HUD commands.
        world.Update(new RenderContext(null!, null!, 0, 1.0 / 60, 800, 600));
        Assert.Contains(world.Hud.Commands, c => c.IsText && c.Text == "Halt!");
        Assert.Contains(world.Hud.Commands, c => c.IsText && c.Text == "Guard");

        player.Advance();
        Assert.Equal(DialogueNodeKind.Choice, player.CurrentNode!.Kind);
        player.Advance();                              // a choice waits for Choose
        // Choice 1, "Nobody", leads to the retry line, whose Next loops back to the choice.
        player.Choose(1);
        Assert.Equal("Try again.", player.CurrentNode!.Text);
        player.Advance();
        // Choice 0, "A friend", targets the End node, which ends the dialogue.
        player.Choose(0);
        Assert.False(player.IsActive);
    }
}
