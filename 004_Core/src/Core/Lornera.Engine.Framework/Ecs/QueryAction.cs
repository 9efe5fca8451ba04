/*
 * Query callbacks get the entity id and a ref into the packed column, so writes land in place.
 */
namespace Lornera.Engine.Framework.Ecs;

public delegate void QueryAction<T>(int entity, ref T component) where T : struct;

public delegate void QueryAction<T1, T2>(int entity, ref T1 c1, ref T2 c2) where T1 : struct where T2 : struct;
