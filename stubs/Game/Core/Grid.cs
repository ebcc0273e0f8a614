// Game stand-in: the world grid (1 world unit per tile) and the small shared enums.
using UnityEngine;

namespace Atomicrops.Core
{
    public static partial class GridCollectionUtils
    {
        public enum Pivot
        {
            Center,
            BottomLeft
        }

        public const float TileSize = 1f;

        public static Vector2 GridCoordToWorldCoord(Int2 coord, Pivot pivot = Pivot.Center)
        {
            var bl = new Vector2(coord.x * TileSize, coord.y * TileSize);
            return pivot == Pivot.BottomLeft ? bl : bl + new Vector2(TileSize / 2f, TileSize / 2f);
        }

        public static Int2 WorldPointToGridCoord(Vector2 p) =>
            new Int2(Mathf.FloorToInt(p.x / TileSize), Mathf.FloorToInt(p.y / TileSize));
    }
}

// What a price is paid in.
public enum CostType
{
    Money,
    Credits,
    Roses,
    SeedKeys
}
