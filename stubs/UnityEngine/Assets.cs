// Stand-in for Unity's asset loading: Resources (what the host registered with Resources.Add) and AssetBundle (a placeholder text file).
//
// AssetBundle.LoadFromFile reads text, one asset or object per line; blank lines and lines starting with # are skipped:
//   clip <name> <seconds>                                  a silent mono 44100 Hz AudioClip of that length
//   material <name> <shader> [<property>=<v>[,<v>...]]...  a Material of that shader; one number sets a float, three or four a colour
//   object <path> <x> <y> <z> [<Component>[:<material>,...]]...
//       a GameObject named after the last part of its slash path, at that local position under the object named by the rest of
//       the path (a one-part path is a prefab); components are UnityEngine types, and a renderer's materials follow the colon.
// Prefabs are built under an inactive holder kept through scene loads, so none of their components awakes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine;

public static class Resources
{
    static readonly Dictionary<string, Object> assets = new();
    public static void Add(string path, Object asset) => assets[path] = asset;
    public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var a) && a is T t && t ? t : null;
}

public class AssetBundle : Object
{
    readonly List<Object> assets = new();
    GameObject holder;

    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path)) return null;
        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        bundle.holder = new GameObject("AssetBundle " + bundle.name) { hideFlags = HideFlags.HideAndDontSave };
        bundle.holder.SetActive(false);
        DontDestroyOnLoad(bundle.holder);
        var objects = new Dictionary<string, GameObject>();
        foreach (var line in File.ReadLines(path))
        {
            var w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith('#')) continue;
            switch (w[0])
            {
                case "clip":
                    bundle.assets.Add(AudioClip.Create(w[1], (int)Math.Round(Number(w[2]) * 44100), 1, 44100, false));
                    break;
                case "material":
                    var m = new Material(Shader.Find(w[2])) { name = w[1] };
                    foreach (var (prop, v) in w.Skip(3).Select(p => p.Split('=')).Select(p => (p[0], p[1].Split(',').Select(Number).ToArray())))
                        if (v.Length == 1) m.SetFloat(prop, v[0]);
                        else m.SetColor(prop, new Color(v[0], v[1], v[2], v.Length > 3 ? v[3] : 1));
                    bundle.assets.Add(m);
                    break;
                case "object":
                    int cut = w[1].LastIndexOf('/');
                    var go = new GameObject(w[1][(cut + 1)..]);
                    go.transform.SetParent(cut < 0 ? bundle.holder.transform : objects[w[1][..cut]].transform, false);
                    go.transform.localPosition = new Vector3(Number(w[2]), Number(w[3]), Number(w[4]));
                    objects[w[1]] = go;
                    if (cut < 0) bundle.assets.Add(go);
                    foreach (var spec in w.Skip(5).Select(s => s.Split(':')))
                    {
                        var type = typeof(Object).Assembly.GetType("UnityEngine." + spec[0]) ?? typeof(Object).Assembly.GetType(spec[0]);
                        var c = go.AddComponent(type);
                        if (spec.Length > 1)
                            ((Renderer)c).sharedMaterials = spec[1].Split(',').Select(n => bundle.assets.OfType<Material>().First(x => x.name == n)).ToArray();
                    }
                    break;
                default:
                    throw new FormatException($"{path}: unknown line '{line}'");
            }
        }
        return bundle;
    }

    static float Number(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    public T[] LoadAllAssets<T>() where T : Object => assets.OfType<T>().Where(a => a).ToArray();

    public T LoadAsset<T>(string name) where T : Object =>
        assets.OfType<T>().FirstOrDefault(a => a && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
}
