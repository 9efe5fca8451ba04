namespace Lornera.Engine.Graphics.Software;

/// <summary>CPU implementation of a compute pipeline, invoked once per thread.</summary>
public delegate void ComputeKernel(int x, int y, int z, ComputeBuffers buffers);
