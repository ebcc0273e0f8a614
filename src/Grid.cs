using Atomicrops.Core;
using UnityEngine;

namespace AtomicropsOnline
{
    /// <summary>Conversão entre posição no mundo e quadrado da grade (testes de linha de comando).</summary>
    internal static class Grid
    {
        public static Int2 Coord(Vector2 world)
        {
            return GridCollectionUtils.WorldPointToGridCoord(world);
        }

        public static Vector2 WorldPos(Int2 coord)
        {
            return GridCollectionUtils.GridCoordToWorldCoord(coord);
        }
    }
}
