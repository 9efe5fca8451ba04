using System;
using System.Collections.Generic;
using Lornera.Engine.Core;

namespace Lornera.Engine.Scene;

/// <summary>
/// Owns an ordered collection of named tile chunks and preserves submission order.
/// </summary>
public sealed class TilemapLayerStack
{
    /// <summary>
    /// List order is draw order. Names need not be unique, and the same map may appear more than
    /// once.
    /// </summary>
    private readonly List<(string Name, Tilemap Map)> _layers = new();

    /// <summary>Gets the number of layers in the stack.</summary>
    public int Count => _layers.Count;

    /// <summary>Gets the tilemap at a zero-based stack position.</summary>
    public Tilemap this[int index] => _layers[index].Map;

    /// <summary>Gets the name of the layer at a zero-based stack position.</summary>
    public string GetName(int index) => _layers[index].Name;

    /// <summary>Appends a named tilemap to the top of the stack.</summary>
    public void Add(string name, Tilemap map)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(map);

        _layers.Add((name, map));
    }

    /// <summary>Removes the first matching tilemap instance.</summary>
    public bool Remove(Tilemap map)
    {
        ArgumentNullException.ThrowIfNull(map);

        for (int i = 0; i < _layers.Count; i++)
        {
            // Matches by reference, not equality, and removes only the first occurrence, so a map
            // added twice remains once.
            if (ReferenceEquals(_layers[i].Map, map))
            {
                _layers.RemoveAt(i);
                return true;
            }
        }

        return false;
    }

    /// <summary>Draws all layers in ascending order.</summary>
    public void Draw(SpriteBatcher batch)
    {
        ArgumentNullException.ThrowIfNull(batch);

        for (int i = 0; i < _layers.Count; i++)
        {
            // Layers are submitted from index 0 upward, so later layers are submitted after
            // earlier ones.
            _layers[i].Map.Draw(batch);
        }
    }

    /// <summary>Draws all layers against the same visible-region query.</summary>
    public void Draw(SpriteBatcher batch, in Rect visibleWorldRect)
    {
        ArgumentNullException.ThrowIfNull(batch);

        for (int i = 0; i < _layers.Count; i++)
        {
            // Every layer culls against the same rectangle, which is passed by reference and not
            // copied.
            _layers[i].Map.Draw(batch, in visibleWorldRect);
        }
    }

    /// <summary>Advances all animated tilemap cells.</summary>
    public void AdvanceAnimations(float elapsedSeconds)
    {
        // Validated once before the loop so that bad input leaves every layer unadvanced, not only
        // some of them.
        if (!float.IsFinite(elapsedSeconds) || elapsedSeconds < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(elapsedSeconds));
        }

        for (int i = 0; i < _layers.Count; i++)
        {
            _layers[i].Map.AdvanceAnimations(elapsedSeconds);
        }
    }
}
