// Stand-in for the host game's run and shop classes, by the names the plugin looks up: the run's levels,
// the shop manager with its extraction point and shopping list, the shop radio and the extraction point's checkout.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Level : ScriptableObject { }

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public Level levelCurrent, levelShop, levelLobby;
    void Awake() { instance = this; }
}

public static class SemiFunc
{
    public static bool RunIsShop() => RunManager.instance && RunManager.instance.levelCurrent && RunManager.instance.levelCurrent == RunManager.instance.levelShop;
    public static bool RunIsLevel() => RunManager.instance && RunManager.instance.levelCurrent && !RunIsShop() && RunManager.instance.levelCurrent != RunManager.instance.levelLobby;
    /// <summary>The shopping list's total, in thousands of dollars as the shop shows it.</summary>
    public static int ShopGetTotalCost()
    {
        int total = 0;
        if (ShopManager.instance) foreach (ItemAttributes item in ShopManager.instance.shoppingList) if (item) total += item.value;
        return total;
    }
}

/// <summary>An item on sale; its value is in thousands of dollars.</summary>
public class ItemAttributes : MonoBehaviour { public int value; }

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public Transform extractionPoint;
    public List<ItemAttributes> shoppingList = new List<ItemAttributes>();
    void Awake() { instance = this; }
}

public class ShopRadio : MonoBehaviour { }

public class ExtractionPoint : MonoBehaviour
{
    public bool isShop, isThief;
    public int haulCurrent;
    public float extractionSeconds = 0.5f;
    float completeAt = -1;
    /// <summary>The player presses the checkout button: the extraction starts and completes a moment later.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnShopClick() { if (completeAt < 0) completeAt = Time.time + extractionSeconds; }
    void Update() { if (completeAt >= 0 && Time.time >= completeAt) { completeAt = -1; DestroyAllPhysObjectsInShoppingList(); } }
    /// <summary>The checkout completes: the haul is paid and the bought items leave the shop.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList()
    {
        if (StatsManager.instance) StatsManager.instance.currency -= haulCurrent / 1000;
        if (ShopManager.instance) { foreach (ItemAttributes item in ShopManager.instance.shoppingList) if (item) Destroy(item.gameObject); ShopManager.instance.shoppingList.Clear(); }
        haulCurrent = 0;
    }
}
