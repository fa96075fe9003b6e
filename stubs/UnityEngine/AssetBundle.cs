// Stand-in for Unity's AssetBundle. It reads the plain-text placeholder bundle that ships in place of the real one:
// "clip NAME SECONDS" (silent), "prefab NAME" then "node PATH X Y Z" (empty transforms),
// "animator CLIP=SECONDS ..." (blank clips) and "face PATH CX CY CZ SX SY SZ SHAPE,..." (a blank skinned mesh).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        readonly Dictionary<string, List<string[]>> prefabs = new Dictionary<string, List<string[]>>();
        readonly Dictionary<string, float> clips = new Dictionary<string, float>();
        readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { name = Path.GetFileName(path) }; List<string[]> current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim(); if (line.Length == 0 || line[0] == '#') continue;
                string[] f = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (f[0] == "clip") bundle.clips[f[1]] = F(f[2]);
                else if (f[0] == "prefab") bundle.prefabs[f[1]] = current = new List<string[]>();
                else if (current != null) current.Add(f);
                else return null;
            }
            return bundle;
        }
        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        public T LoadAsset<T>(string name) where T : Object => LoadAsset(name, typeof(T)) as T;
        public Object LoadAsset(string name, Type type)
        {
            if (loaded.TryGetValue(type.Name + "/" + name, out Object o) && o) return o;
            // Only an exact AudioClip or GameObject type is matched, so LoadAsset<Object>(name)
            // gives null here; Unity also returns an asset whose type derives from the one asked
            // for.
            if (type == typeof(AudioClip) && clips.TryGetValue(name, out float seconds))
            { var c = AudioClip.Create(name, (int)(seconds * 22050), 1, 22050, false); c.UnloadAudioData(); o = c; }
            else if (type == typeof(GameObject) && prefabs.TryGetValue(name, out var lines)) o = Build(name, lines);
            if (o) loaded[type.Name + "/" + name] = o;
            return o;
        }
        static GameObject Build(string name, List<string[]> lines)
        {
            var root = new GameObject(name); root.MarkAsAsset();
            foreach (string[] f in lines)
            {
                if (f[0] == "node")
                {
                    int cut = f[1].LastIndexOf('/'); Transform parent = cut < 0 ? root.transform : root.transform.Find(f[1].Substring(0, cut));
                    var node = new GameObject(f[1].Substring(cut + 1)); node.transform.SetParent(parent, false);
                    node.transform.localPosition = new Vector3(F(f[2]), F(f[3]), F(f[4]));
                }
                else if (f[0] == "animator")
                {
                    var controller = new RuntimeAnimatorController { name = name + " controller" }; var list = new List<AnimationClip>();
                    for (int i = 1; i < f.Length; i++) { string[] kv = f[i].Split('='); list.Add(new AnimationClip { name = kv[0], length = F(kv[1]) }); }
                    controller.animationClips = list.ToArray();
                    root.AddComponent<Animator>().runtimeAnimatorController = controller;
                }
                else if (f[0] == "face")
                {
                    Transform node = root.transform.Find(f[1]);
                    var mesh = new Mesh { name = node.name + " mesh", bounds = new Bounds(new Vector3(F(f[2]), F(f[3]), F(f[4])), new Vector3(F(f[5]), F(f[6]), F(f[7]))) };
                    var corners = new Vector3[8];
                    for (int i = 0; i < 8; i++) corners[i] = mesh.bounds.Corner(i);
                    mesh.vertices = corners;
                    foreach (string shape in f[8].Split(',')) mesh.AddBlendShapeFrame(shape, 100, null, null, null);
                    node.gameObject.AddComponent<SkinnedMeshRenderer>().sharedMesh = mesh;
                }
            }
            return root;
        }
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects) foreach (Object o in loaded.Values) if (o) DestroyImmediate(o);
            loaded.Clear(); DestroyImmediate(this);
        }
    }
}
