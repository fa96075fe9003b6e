// Stand-in for the host game's save system: save slots are folders under Application.persistentDataPath/saves/,
// each holding the game's own save file with the run's stats.
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatsManager : MonoBehaviour
{
    public static StatsManager instance;
    public bool saveFileReady;
    public string saveFileCurrent = "";
    public int currency, runLevel;
    void Awake() { instance = this; }
    static string Folder(string slot) => Path.Combine(Application.persistentDataPath, "saves", slot);
    /// <summary>A new save slot is created and becomes current.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileCreate()
    {
        int n = 1; while (Directory.Exists(Folder("save-" + n))) n++;
        saveFileCurrent = "save-" + n; Directory.CreateDirectory(Folder(saveFileCurrent));
        saveFileReady = true; SaveGame(saveFileCurrent);
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveFileSave() => SaveGame(saveFileCurrent);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGame(string fileName)
    {
        Directory.CreateDirectory(Folder(fileName));
        File.WriteAllText(Path.Combine(Folder(fileName), fileName + ".sav"), currency.ToString(CultureInfo.InvariantCulture) + "\n" + runLevel.ToString(CultureInfo.InvariantCulture) + "\n");
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame(string fileName)
    {
        string file = Path.Combine(Folder(fileName), fileName + ".sav");
        if (!File.Exists(file)) { Debug.LogError("Save file not found: " + fileName); return; }
        string[] lines = File.ReadAllLines(file);
        currency = int.Parse(lines[0], CultureInfo.InvariantCulture); runLevel = int.Parse(lines[1], CultureInfo.InvariantCulture);
        saveFileCurrent = fileName; saveFileReady = true;
    }
    /// <summary>A new run starts: the run's stats are reset.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunStartStats() { currency = 0; runLevel = 0; }
}
