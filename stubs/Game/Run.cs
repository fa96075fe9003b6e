// Stand-in for the host game's run and shop classes, by the names the plugin looks up: the run's levels,
// the shop manager with its extraction point, the shop radio and the extraction point's checkout.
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
}

public class ShopManager : MonoBehaviour
{
    public static ShopManager instance;
    public Transform extractionPoint;
    void Awake() { instance = this; }
}

public class ShopRadio : MonoBehaviour { }

public class ExtractionPoint : MonoBehaviour
{
    public bool isShop, isThief;
    public int haulCurrent;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void OnShopClick() { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void DestroyAllPhysObjectsInShoppingList() { }
}
