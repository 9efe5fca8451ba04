/*
 * Covers grid navigation and spatial queries: A* search with line-of-sight smoothing, a flow field
 * over the same grid, frustum culling and ray tests on System.Numerics types, isometric tile
 * conversion and a spatial hash grid. The pathfinding tests share Walled, which builds a new grid
 * on every call, so blocking a cell in one test never reaches another.
 */
using System.Numerics;
using Lornera.Engine.Core;

namespace Lornera.Tests.EngineCore;

public class NavigationAndSpatialTests
{
    // 5x5 grid with a wall at x = 2 for y = 0..3 (gap at y = 4).
    static GridPathfinder Walled()
    {
        var grid = new GridPathfinder(5, 5);
        for (int y = 0; y < 4; y++) grid.SetBlocked(2, y, true);
        return grid;
    }

    [Fact]
    public void AStarRoutesAroundWallsAndSmoothsByLineOfSight()
    {
        var grid = Walled();
        var path = new List<(int x, int y)>();
        // With 4-neighbour moves the only route goes through the gap at (2,4). That is 12 steps,
        // and with the start cell the path holds 13 entries, both ends included.
        Assert.True(grid.TryFindPath(0, 0, 4, 0, path));
        Assert.Equal((0, 0), path[0]);
        Assert.Equal((4, 0), path[^1]);
        Assert.Equal(13, path.Count);                                // 4-connected: down 4, across 4, up 4
        Assert.Contains((2, 4), path);
        // Smoothing must remove cells and still leave every pair of neighbouring waypoints in
        // sight of each other, which the loop checks.
        Assert.False(grid.HasLineOfSight(0, 0, 4, 0));
        var smooth = new List<(int x, int y)>();
        grid.SmoothPath(path, smooth);
        Assert.True(smooth.Count < path.Count);
        for (int i = 1; i < smooth.Count; i++)
            Assert.True(grid.HasLineOfSight(smooth[i - 1].x, smooth[i - 1].y, smooth[i].x, smooth[i].y));

        // Closing the gap leaves no route, and the failed search also empties the list that held
        // the earlier path.
        grid.SetBlocked(2, 4, true);
        Assert.False(grid.TryFindPath(0, 0, 4, 0, path));
        Assert.Empty(path);
    }

    [Fact]
    public void FlowFieldPointsDownhillToTheGoal()
    {
        var grid = Walled();
        var field = new FlowField(grid);
        // Distances count back from the goal at a cost of 10 per orthogonal step.
        field.Build(4, 0);
        Assert.Equal(0, field.DistanceTo(4, 0));
        Assert.Equal(120, field.DistanceTo(0, 0));                   // same 12 steps as A*, 10 per step
        Assert.False(field.TryGetDirection(4, 0, out _, out _));     // the goal itself
        Assert.False(field.TryGetDirection(2, 0, out _, out _));     // blocked
        int x = 0, y = 0, steps = 0;
        // Following the directions from (0,0) must end at the goal after the same 12 steps.
        while (field.TryGetDirection(x, y, out int dx, out int dy)) { x += dx; y += dy; steps++; }
        Assert.Equal((4, 0, 12), (x, y, steps));

        // With diagonals on, the move from (1,1) to (2,2) would pass the corner between the
        // blocked cells (2,1) and (1,2); the field must not take it.
        var squeeze = new GridPathfinder(5, 5) { AllowDiagonal = true };
        squeeze.SetBlocked(2, 1, true);
        squeeze.SetBlocked(1, 2, true);
        var diagonal = new FlowField(squeeze);
        diagonal.Build(4, 4);
        Assert.True(diagonal.TryGetDirection(1, 1, out int sx, out int sy));
        Assert.NotEqual((1, 1), (sx, sy));                            // no step between the two blocked cells
    }

    [Fact]
    public void CullingAndGeometryQueries()
    {
        // The camera sits at z=10 looking at the origin, with a 60° vertical view and planes from
        // 0.1 to 100. The unit box is in view. The box at z 20 to 22 lies behind the camera. The
        // sphere at x=50 lies far outside the roughly ±5.8 half-width at that depth.
        var view = Matrix4x4.CreateLookAt(new Vector3(0, 0, 10), Vector3.Zero, Vector3.UnitY);
        var proj = Matrix4x4.CreatePerspectiveFieldOfView(MathF.PI / 3, 1f, 0.1f, 100f);
        var frustum = Frustum.FromViewProjection(view * proj);
        var box = new Aabb(new Vector3(-1), new Vector3(1));
        Assert.True(frustum.Intersects(box));
        Assert.True(frustum.Intersects(BoundingSphere.FromAabb(box)));
        // A box with half-extent 1 gets a sphere of radius √3, its half-diagonal.
        Assert.Equal(MathF.Sqrt(3f), BoundingSphere.FromAabb(box).Radius, 4);
        var behind = new Aabb(new Vector3(-1, -1, 20), new Vector3(1, 1, 22));
        Assert.False(frustum.Intersects(behind));
        Assert.False(frustum.Intersects(new BoundingSphere(new Vector3(50, 0, 0), 1f)));

        // A ray from z=-5 along +Z enters the box at its z=-1 face, so t is 4.
        Assert.True(new Ray(new Vector3(0, 0, -5), Vector3.UnitZ).Intersects(box, out float t));
        Assert.Equal(4f, t, 4);
        Assert.False(new Ray(new Vector3(0, 5, -5), Vector3.UnitZ).Intersects(box, out _));
        Assert.False(new Ray(new Vector3(0, 0, 5), Vector3.UnitZ).Intersects(box, out _));   // box behind the origin

        // With scale 2 and translation (1,2,3), the point (1,1,1) maps to 2·1 plus the offset,
        // which is (3,4,5).
        var trs = TransformUtil.Trs(new Vector3(1, 2, 3), Quaternion.Identity, new Vector3(2));
        Assert.Equal(new Vector3(3, 4, 5), TransformUtil.TransformPoint(trs, Vector3.One));
    }

    [Fact]
    public void IsoTilesRoundTripAndSpatialGridFindsNeighbours()
    {
        var screen = IsoMath.TileToScreen(3, 1, 64, 32);
        Assert.Equal(new Vector2(64, 64), screen);
        Assert.Equal(new Vector2(3, 1), IsoMath.ScreenToTile(screen.X, screen.Y, 64, 32));
        // At equal y, the larger x gives the larger depth key.
        Assert.True(IsoMath.DepthKey(2, 2) > IsoMath.DepthKey(1, 2));

        // Cells are 4 units wide. "edge" is 3.9 from the origin in the next cell over, so the
        // circle query must look past the origin's own cell. The hits are sorted before comparing,
        // so their order is not relied on.
        var grid = new SpatialHashGrid<string>(4f);
        grid.Insert("near", new Vector2(1, 1));
        grid.Insert("edge", new Vector2(-3.9f, 0));
        grid.Insert("far", new Vector2(30, 30));
        var hits = new List<string>();
        grid.QueryCircle(Vector2.Zero, 4f, hits);
        Assert.Equal(new[] { "edge", "near" }, hits.OrderBy(h => h));
        // From (27,26), "far" at (30,30) lies 5 away, a 3-4-5 distance. A grid with nothing in it
        // returns false.
        Assert.True(grid.Nearest(new Vector2(27, 26), out var nearest, out float distance));
        Assert.Equal("far", nearest);
        Assert.Equal(5f, distance, 4);
        Assert.False(new SpatialHashGrid<string>(1f).Nearest(Vector2.Zero, out _, out _));
    }
}
