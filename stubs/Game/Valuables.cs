// Stand-in for the host game's valuables: value presets, the valuable object with its dollar value, the level
// pools ("Valuables - Generic", ...) with the game's trophy prefabs, and the director that spawns a level's pool.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Value : ScriptableObject { public float valueMin, valueMax; }

public class ValuableObject : MonoBehaviour
{
    public Value valuePreset;
    public float dollarValueOverride;
    public float dollarValueOriginal, dollarValueCurrent;
    /// <summary>A spawned valuable takes its dollar value from its override, else from its preset's range.</summary>
    void Start()
    {
        dollarValueOriginal = dollarValueOverride > 0 ? dollarValueOverride : Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax));
        dollarValueCurrent = dollarValueOriginal;
    }
}

public partial class PhysGrabObjectImpactDetector
{
    /// <summary>The game's report that this valuable broke and, when loseValue is set, lost valueLost dollars.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BreakRPC(float valueLost, Vector3 _contactPoint, int breakLevel, bool _loseValue)
    {
        ValuableObject valuable = GetComponent<ValuableObject>();
        if (_loseValue && valuable) valuable.dollarValueCurrent = Mathf.Max(0, valuable.dollarValueCurrent - valueLost);
    }
}

/// <summary>A level's pool of valuables, by its preset name.</summary>
public class LevelValuables : ScriptableObject
{
    public List<GameObject> valuables = new List<GameObject>();
    public static readonly List<LevelValuables> All = new List<LevelValuables>();

    /// <summary>The game's catalogue as it loads: the generic pool with its trophies.</summary>
    public static void LoadCatalogue()
    {
        All.Clear();
        var generic = CreateInstance<LevelValuables>(); generic.name = "Valuables - Generic"; All.Add(generic);
        generic.valuables.Add(Trophy("Valuable Manor Trophy", 2000, 4500, new Vector3(0.3f, 0.55f, 0.3f)));
        generic.valuables.Add(Trophy("Valuable Trophy", 1000, 2500, new Vector3(0.25f, 0.45f, 0.25f)));
    }

    static GameObject Trophy(string name, float min, float max, Vector3 size)
    {
        var preset = CreateInstance<Value>(); preset.name = "Value " + min + "-" + max; preset.valueMin = min; preset.valueMax = max;
        var root = new GameObject(name); root.MarkAsAsset();
        root.AddComponent<Rigidbody>();
        var box = root.AddComponent<BoxCollider>(); box.center = new Vector3(0, size.y / 2, 0); box.size = size;
        root.AddComponent<PhysGrabObject>(); root.AddComponent<PhysGrabObjectImpactDetector>();
        root.AddComponent<ValuableObject>().valuePreset = preset;
        var model = new GameObject("Object"); model.transform.SetParent(root.transform, false);
        var mesh = new Mesh { name = name + " mesh", bounds = new Bounds(new Vector3(0, size.y / 2, 0), size) };
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        model.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
        return root;
    }
}

public class ValuableDirector : MonoBehaviour
{
    /// <summary>Spawns every valuable of the level's pools in a row starting at the given point.</summary>
    public static List<ValuableObject> SpawnLevel(Vector3 start)
    {
        var spawned = new List<ValuableObject>(); int i = 0;
        foreach (LevelValuables pool in LevelValuables.All)
            foreach (GameObject prefab in pool.valuables)
                if (prefab) spawned.Add(Instantiate(prefab, start + Vector3.right * 1.5f * i++, Quaternion.identity).GetComponent<ValuableObject>());
        return spawned;
    }
}
