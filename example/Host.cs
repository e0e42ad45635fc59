// Example host: plays BepInEx's loader (it adds SkinDoodle to a GameObject and logs it) and the game (scene,
// characters, mouse and keys), then runs one frame for each command read from standard input.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HEdit;
using KoiSkinOverlayX;
using Manager;
using SkinDoodleMod;
using UnityEngine;

public static class Host
{
    public static void Main()
    {
        var go = new GameObject();
        go.AddComponent<SkinDoodlePlugin>();
        var info = typeof(SkinDoodlePlugin).GetCustomAttribute<BepInPlugin>();
        Console.WriteLine($"[Info   :   BepInEx] Loading [{info.Name} {info.Version}]");
        string line;
        while ((line = Console.ReadLine()) != null) {
            var w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            switch (w[0]) {
                case "scene": Singleton<Scene>.Instance.LoadSceneName = string.Join(" ", w.Skip(1)); break;
                case "chara": bool hidden = w[^1] == "hidden"; AddChara(string.Join(" ", w[1..(hidden ? ^1 : ^0)]), !hidden); break;
                case "key": Input.held.Add(KeyCode.LeftControl); Input.down.Add(KeyCode.PageUp); Frame.Run(go); break;
                case "show": Frame.Run(go); for (int i = 0; i < Frame.Record.Count; i++) Console.WriteLine($"{i,3}  {Frame.Record[i]}"); break;
                case "click": Frame.Run(go, click: int.Parse(w[1])); break;
                case "slide": Frame.Run(go, slider: int.Parse(w[1]), value: float.Parse(w[2])); break;
                case "down": case "drag": case "up":
                    var type = w[0] == "down" ? EventType.MouseDown : w[0] == "drag" ? EventType.MouseDrag : EventType.MouseUp;
                    Frame.Run(go, new Event { type = type, mousePosition = new Vector2(float.Parse(w[1]), float.Parse(w[2])) }); break;
                case "overlay": foreach (var c in Singleton<HEditData>.Instance.charas) PrintOverlay(c); break;
                default: Console.WriteLine($"unknown command, skipped: {line}"); break;
            }
        }
    }

    /// <summary>A character in the edit data, with the KSOX controller and plain body and face skins.</summary>
    public static ChaControl AddChara(string name, bool visible)
    {
        var c = new GameObject().AddComponent<ChaControl>();
        c.chaFile.parameter.fullname = name; c.visibleAll = visible;
        c.gameObject.AddComponent<KoiSkinOverlayController>();
        c.objBody = new GameObject(); c.objBody.AddComponent<SkinnedMeshRenderer>().material.mainTexture = new Texture2D(256, 256);
        c.objHead = new GameObject(); c.objHead.AddComponent<Renderer>().material.mainTexture = new Texture2D(128, 128);
        Singleton<HEditData>.Instance.charas.Add(c);
        return c;
    }

    /// <summary>For each KSOX type: the overlay's size, its layers, its painted pixels, their bounding box (y from the
    /// bottom) and the colour at the box's centre.</summary>
    private static void PrintOverlay(ChaControl c)
    {
        Console.WriteLine(c.chaFile.parameter.fullname + ":");
        var ksox = c.GetComponent<KoiSkinOverlayController>();
        foreach (TexType t in Enum.GetValues<TexType>()) {
            if (ksox == null || !ksox.Overlays.TryGetValue(t, out var o)) { Console.WriteLine($"  {t}: none"); continue; }
            var painted = (from y in Enumerable.Range(0, o.height) from x in Enumerable.Range(0, o.width) where o.GetPixel(x, y).a > 0 select (x, y)).ToList();
            Console.Write($"  {t}: {o.width}x{o.height}, {ksox.AdditionalTextures.Count(l => l.BindingType == t)} layer(s), {painted.Count} painted");
            if (painted.Count == 0) { Console.WriteLine(); continue; }
            int x0 = painted.Min(p => p.x), x1 = painted.Max(p => p.x), y0 = painted.Min(p => p.y), y1 = painted.Max(p => p.y);
            Console.WriteLine($", x {x0}..{x1}, y {y0}..{y1}, centre {o.GetPixel((x0 + x1) / 2, (y0 + y1) / 2)}");
        }
    }
}
