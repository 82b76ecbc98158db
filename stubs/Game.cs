// Stand-in for the game's own classes, which no registry serves: the components that the bundle's
// prefabs carry, the Recipe that Jotunn builds, and the world's object store with the portal map
// that the plug-in patches. No world runs: the host places the objects.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
    public bool m_enabled = true;
    public bool m_allowedInDungeons;
}

public class Recipe
{
    public bool m_enabled = true;
}

public readonly record struct ZDOID(uint ID);

public class ZoneSystem
{
    public readonly record struct SectorIndex(int x, int y);
}

/// <summary>
/// An object placed in the world.
/// </summary>
public class ZDO
{
    public ZDOID m_uid;

    internal ZDO(ZDOID uid, string prefab, float x, float z)
    {
        m_uid = uid;
        Prefab = prefab;
        X = x;
        Z = z;
    }

    public string Prefab { get; }
    public float X { get; }
    public float Z { get; }

    public ZoneSystem.SectorIndex GetSectorIndex() => new((int)Math.Floor(X / 64), (int)Math.Floor(Z / 64));
}

public class ZDOMan
{
    private static readonly string[] GamePortals = { "portal_wood", "portal_stone" };
    private readonly List<ZDO> _objects = new();

    /// <summary>
    /// The host's way to put an object of a prefab into the world.
    /// </summary>
    public ZDO Place(string prefab, float x, float z)
    {
        ZDO zdo = new(new ZDOID((uint)_objects.Count + 1), prefab, x, z);
        _objects.Add(zdo);
        return zdo;
    }

    /// <summary>
    /// The game's own portals, grouped by sector. Not inlined, so that Harmony can patch it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Dictionary<ZoneSystem.SectorIndex, List<ZDO>> GetPortals()
    {
        Dictionary<ZoneSystem.SectorIndex, List<ZDO>> portals = new();
        foreach (ZDO zdo in _objects)
        {
            if (Array.IndexOf(GamePortals, zdo.Prefab) < 0) continue;
            if (!portals.TryGetValue(zdo.GetSectorIndex(), out List<ZDO> bucket))
                portals.Add(zdo.GetSectorIndex(), bucket = new List<ZDO>());
            bucket.Add(zdo);
        }
        return portals;
    }

    /// <summary>
    /// Adds the objects of the prefab from index on; true once all of them are in the list.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> list, ref int index)
    {
        for (; index < _objects.Count; index++)
            if (_objects[index].Prefab == prefab) list.Add(_objects[index]);
        return true;
    }
}
