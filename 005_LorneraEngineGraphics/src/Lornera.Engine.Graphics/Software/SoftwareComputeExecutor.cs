using Lornera.Engine.Core.Threading;

namespace Lornera.Engine.Graphics.Software;

/// <summary>
/// Runs a compute dispatch on the CPU: the C# stand-in for a GPU shader used by the software device.
/// The kernel is invoked once per global invocation id in the exact grid/size of a real GPU
/// dispatch.
/// </summary>
public static class SoftwareCompute
{
    /// <summary>Runs <paramref name="kernel"/> for every global invocation id of <paramref name="groupsX"/>x<paramref name="groupsY"/>x<paramref name="groupsZ"/> groups of <paramref name="localX"/>x<paramref name="localY"/>x<paramref name="localZ"/>.</summary>
    public static void Dispatch(int groupsX, int groupsY, int groupsZ, int localX, int localY, int localZ, Action<int, int, int> kernel)
    {
        // Global extent per axis; e.g. 2 groups of local size 8 give x ids 0..15.
        int width = groupsX * localX;
        int height = groupsY * localY;
        int depth = groupsZ * localZ;
        // Z is outermost and x innermost, so ids run in row-major order on the calling thread.
        for (int z = 0; z < depth; z++)
        {
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    kernel(x, y, z);
                }
            }
        }
    }

    /// <summary>
    /// Runs <paramref name="kernel"/> over the dispatch grid using the engine job system, one job
    /// per row of the grid.
    /// </summary>
    public static void Dispatch(IJobScheduler scheduler, int groupsX, int groupsY, int groupsZ, int localX, int localY, int localZ, Action<int, int, int> kernel)
    {
        int gx = groupsX * localX, gy = groupsY * localY;
        // One job per (y, z) row; e.g. a height of 4 and a depth of 2 give 8 jobs.
        int rows = gy * (groupsZ * localZ);
        scheduler.For(rows, row =>
        {
            // Maps a row back to its ids; e.g. with gy 4, row 6 gives y 2 and z 1.
            int y = row % gy, z = row / gy;
            for (int x = 0; x < gx; x++)
            {
                kernel(x, y, z);
            }
        });
    }
}
