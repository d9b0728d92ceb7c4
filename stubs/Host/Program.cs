// The start: stands in for the game and BepInEx's loader. It loads the plug-in, builds the
// game's spawn menu and runs one frame per command typed on standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using CustomTexBlocks;
using UnityEngine;
using UnityEngine.UI;

public class Program
{
    public readonly CustomTexPlugin plugin;
    public readonly SpawnMenu menu;
    public readonly OptionsManager options;
    // Objects made before this index were already reported.
    private int seen;

    public Program(string gameFolder)
    {
        // BepInEx adds each plug-in to a GameObject, which runs its Awake.
        Paths.PluginPath = Path.Combine(gameFolder, "BepInEx", "plugins");
        plugin = new GameObject("BepInEx_Manager").AddComponent<CustomTexPlugin>();

        var camera = new GameObject("Main Camera");
        camera.transform.position = new Vector3(0f, 1f, 0f);
        camera.AddComponent<Camera>();
        options = new GameObject("OptionsManager").AddComponent<OptionsManager>();

        var prop = new GameObject("Prop");
        prop.AddComponent<Sandbox.SandboxProp>();
        var block = new GameObject("Block");
        block.AddComponent<BrushBlock>();
        block.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "BlockMaterial" };
        block.AddComponent<MeshCollider>();

        var menuObject = new GameObject("SpawnMenu");
        menuObject.SetActive(false);
        menu = menuObject.AddComponent<SpawnMenu>();
        menu.CreateButtons(new[]
        {
            new SpawnableObject { name = "Prop", gameObject = prop },
            new SpawnableObject { name = "Block", gameObject = block },
        }, "SANDBOX");
        menuObject.SetActive(true);
        foreach (Button b in menu.GetComponentsInChildren<SpawnMenuSectionReference>()[0].grid.GetComponentsInChildren<Button>())
        {
            Console.WriteLine("button: " + b.name);
        }
        seen = GameObject.all.Count;
    }

    // Runs one command, then one frame, and prints what changed.
    public void Step(string line)
    {
        if (line == "+")
        {
            // The player opens the spawn menu again before clicking its "+".
            menu.gameObject.SetActive(true);
            Button plus = menu.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == "CustomTexPlusBtn");
            if (plus != null) plus.onClick.Invoke();
            else Console.WriteLine("no \"+\" button to click");
        }
        else if (line == "pause") options.paused = !options.paused;
        else if (line.StartsWith("=")) GUILayout.pendingText = line.Substring(1);
        else GUILayout.pendingClick = line;

        // Unity calls OnGUI once for each GUI event, so several times a frame with its layout and
        // repaint passes; here it runs once per step, and the pending click or text is cleared
        // right after, so each command reaches only this one call.
        typeof(CustomTexPlugin).GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(plugin, null);
        GUILayout.pendingClick = GUILayout.pendingText = null;

        Console.WriteLine($"spawn menu active: {menu.gameObject.activeSelf}; cursor: {Cursor.lockState}, visible: {Cursor.visible}");
        for (; seen < GameObject.all.Count; seen++)
        {
            GameObject go = GameObject.all[seen];
            if (go.transform.parent != null || (go.GetComponent<BrushBlock>() == null && go.GetComponent<Sandbox.SandboxProp>() == null)) continue;
            BrushBlock brush = go.GetComponentInChildren<BrushBlock>(true);
            Console.WriteLine($"block {go.name} at {go.transform.position}, scale {go.transform.localScale}, DataSize {(brush != null ? brush.DataSize.ToString() : "none")}, breakable: {go.GetComponent<Breakable>() != null}");
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                Texture t = m.mainTexture;
                Console.WriteLine($"  renderer {r.name}: texture {t.width}x{t.height}, {t.wrapMode}, scale {m.mainTextureScale}");
            }
            foreach (Collider c in go.GetComponentsInChildren<Collider>(true))
            {
                Console.WriteLine($"  collider {c.GetType().Name}: trigger {c.isTrigger}");
            }
        }
    }

    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/Host -- <game folder>");
            return 2;
        }
        var host = new Program(args[0]);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            host.Step(line);
        }
        return 0;
    }
}
