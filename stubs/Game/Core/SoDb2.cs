// Game stand-in: the definition database (SoDb2): every definition ScriptableObject has a stable id.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Atomicrops.Core.SoDb2
{
    // Base of every definition asset (crops, guns, upgrades, items...).
    public partial class SoDb2Item : ScriptableObject
    {
        public int Id;

        // Stable across processes: taken from the name (FNV-1a) when not set.
        public int GetId()
        {
            if (Id == 0)
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") h = (h ^ c) * 16777619;
                Id = (int)(h & 0x7fffffff) | 1;
            }
            return Id;
        }
    }

    public partial class SoDb2
    {
        private static readonly Dictionary<int, SoDb2Item> _byId = new Dictionary<int, SoDb2Item>();

        // Looked up in the loaded definitions; the index is rebuilt on a miss.
        public static SoDb2Item GetItem(int id)
        {
            if (_byId.TryGetValue(id, out var item) && item != null) return item;
            _byId.Clear();
            foreach (var i in Resources.FindObjectsOfTypeAll<SoDb2Item>())
                if (i != null) _byId[i.GetId()] = i;
            return _byId.TryGetValue(id, out item) ? item : null;
        }
    }

    public static partial class SoDb2Utils
    {
        public static T GetItem<T>(int id) where T : SoDb2Item => SoDb2.GetItem(id) as T;

        public static List<T> GetAllByType<T>() where T : Object => Resources.FindObjectsOfTypeAll<T>().Where(t => t != null).ToList();
    }
}
