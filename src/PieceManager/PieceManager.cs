/*
 * Wraps bundle prefabs that carry a Piece component and registers them through Jotunn as hammer
 * build pieces. Each BuildPiece joins a static list when constructed, and its category and
 * requirements are filled in afterwards. RegisterAll then builds one PieceConfig per piece from
 * those sets plus the prefab's own Piece flags.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace PieceManager;

public sealed class BuildPiece
{
    private static readonly List<BuildPiece> Pieces = new();

    public GameObject Prefab { get; }
    public CategorySet Category { get; } = new();
    public RequirementSet RequiredItems { get; } = new();

    public static bool ConfigurationEnabled { get; set; }

    public BuildPiece(string bundleName, string prefabId)
    {
        // Uses the shared bundle cache, so the bundle must already be registered through
        // ItemManager.PrefabManager.
        Prefab = ItemManager.PrefabManager.Load(bundleName, prefabId);
        if (Prefab.GetComponent<Piece>() == null) throw new InvalidOperationException($"Missing Piece: {prefabId}");
        Pieces.Add(this);
    }

    public static void RegisterAll()
    {
        foreach (BuildPiece p in Pieces)
        {
            Piece piece = p.Prefab.GetComponent<Piece>();
            // Enabled and the dungeon permission are copied from the prefab's Piece component;
            // Category stays null if Set was never called.
            PieceConfig cfg = new()
            {
                PieceTable = "_HammerPieceTable",
                Category = p.Category.Value,
                Enabled = piece.m_enabled,
                AllowedInDungeons = piece.m_allowedInDungeons
            };

            // Requirements are added in insertion order, duplicates included.
            foreach ((string item, int amount, bool recover) in p.RequiredItems.Values)
                cfg.AddRequirement(item, amount, recover);

            if (!Jotunn.Managers.PieceManager.Instance.AddPiece(new CustomPiece(p.Prefab, true, cfg)))
                throw new InvalidOperationException($"Jotunn rejected Workshop piece: {p.Prefab.name}");
        }
    }
}

public sealed class CategorySet
{
    public string? Value;

    public void Set(string value) => Value = value;
}

public sealed class RequirementSet
{
    /// <summary>
    /// A list rather than a dictionary, so the same item can appear more than once.
    /// </summary>
    internal readonly List<(string Item, int Amount, bool Recover)> Values = new();

    public void Add(string item, int amount, bool recover) => Values.Add((item, amount, recover));
}
