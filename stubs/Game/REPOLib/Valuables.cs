// Stand-in for REPOLib's valuables module: the game's valuable prefabs, and registering a custom one into the
// game's spawn pools by their preset names.
using System.Collections.Generic;
using UnityEngine;

namespace REPOLib.Modules
{
    public sealed class PrefabRef
    {
        public string PrefabName { get; }
        public GameObject Prefab { get; }
        internal PrefabRef(GameObject prefab) { Prefab = prefab; PrefabName = prefab.name; }
    }

    public static class Valuables
    {
        /// <summary>Every valuable prefab of the game's pools.</summary>
        public static IReadOnlyList<PrefabRef> AllValuables
        {
            get
            {
                var all = new List<PrefabRef>();
                foreach (LevelValuables pool in LevelValuables.All) foreach (GameObject v in pool.valuables) if (v) all.Add(new PrefabRef(v));
                return all;
            }
        }
        /// <summary>Adds the prefab to each named pool; refuses (null) one without a ValuableObject, a name already taken, or no known pool.</summary>
        public static PrefabRef RegisterValuable(GameObject prefab, List<string> presets)
        {
            if (!prefab || !prefab.GetComponent<ValuableObject>()) return null;
            foreach (PrefabRef v in AllValuables) if (v.PrefabName == prefab.name) return null;
            bool added = false;
            foreach (LevelValuables pool in LevelValuables.All) if (presets.Contains(pool.name)) { pool.valuables.Add(prefab); added = true; }
            if (!added) return null;
            return new PrefabRef(prefab);
        }
    }
}
