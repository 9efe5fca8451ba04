namespace Lornera.Engine.Framework.Ecs;

/// <summary>Type-erased view of one packed component column inside an archetype.</summary>
internal interface IColumn
{
    int Count { get; }

    void AppendDefault();

    /// <summary>
    /// Must move the last row into row, matching how RemoveRow reorders Entities.
    /// </summary>
    void SwapRemove(int row);

    /// <summary>A new, empty column of the same component type.</summary>
    IColumn NewEmpty();

    /// <summary>Appends a copy of <paramref name="srcRow"/> to <paramref name="dest"/>.</summary>
    void CopyRowTo(int srcRow, IColumn dest);
}
