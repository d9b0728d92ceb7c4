/*
 * Runs the plug-in inside the host Program and checks what it does: each test builds a temporary
 * game folder, starts a Program on it, drives it with Step commands or direct calls, then asserts
 * on the plug-in's static fields, the GameObjects made and the console output. The constructor
 * resets the plug-in's static state, the global GameObject list and the cursor, and sends Console
 * output to a buffer; Dispose restores the console and deletes the folder. Because all of that
 * state is shared, the assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using CustomTexBlocks;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomTexBlocks.Tests
{
    public class PluginTests : IDisposable
    {
        // A 3x2 red PNG.
        private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAMAAAACCAIAAAASFvFNAAAAEElEQVR4nGP4z8AAQQxwFgBB0gX7h/C5SAAAAABJRU5ErkJggg==";
        /// <summary>
        /// A fresh GUID gives each test instance its own folder, so files from one test never show
        /// up in another's scan.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "ctb-" + Guid.NewGuid());
        private readonly StringWriter output = new StringWriter();
        /// <summary>
        /// Kept so Dispose can put back the console that the constructor replaces.
        /// </summary>
        private readonly TextWriter console = Console.Out;

        /// <summary>
        /// Built the same way Program builds Paths.PluginPath from the folder, plus the
        /// CustomTextures folder the tests fill.
        /// </summary>
        private string Textures => Path.Combine(folder, "BepInEx", "plugins", "CustomTextures");

        public PluginTests()
        {
            // The plug-in keeps its state in static fields.
            GameObject.all.Clear();
            // Every test starts from these values: window closed, fragile and no-collision off,
            // stretch on, tiling 1 shown as "1.0".
            CustomTexPlugin.showMenu = CustomTexPlugin.isFragile = CustomTexPlugin.noCollision = false;
            CustomTexPlugin.stretchTexture = true;
            CustomTexPlugin.textureTiling = 1f;
            CustomTexPlugin.textureTilingInput = "1.0";
            CustomTexPlugin.pngFiles = new string[0];
            // Cleared so the template can only come from the spawn menu this test's Program
            // builds.
            CustomTexPlugin.baseBlockTemplate = null;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // Redirected last, so later output from Program and the plug-in can be searched with
            // output.ToString().
            Console.SetOut(output);
        }

        public void Dispose()
        {
            Console.SetOut(console);
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }

        /// <summary>
        /// Needs CustomTextures to exist already; Start makes it only when given names, so a later
        /// AddPng relies on that or on a test's own CreateDirectory.
        /// </summary>
        private void AddPng(string name) => File.WriteAllBytes(Path.Combine(Textures, name), Convert.FromBase64String(Png));

        private Program Start(params string[] pngs)
        {
            if (pngs.Length > 0) Directory.CreateDirectory(Textures);
            foreach (string name in pngs) AddPng(name);
            // The files must be in place before this call, because the plug-in's Awake runs at the
            // top of Program's constructor.
            return new Program(folder);
        }

        /// <summary>
        /// Matches exact names over every GameObject made, so spawned clones are found as
        /// "Block(Clone)" and fallback primitives as "Cube".
        /// </summary>
        private static GameObject[] Blocks(string name) => GameObject.all.Where(g => g.name == name).ToArray();

        /// <summary>
        /// Single throws on no match or several matches, so this also checks that the section title
        /// is unique; true takes in inactive objects.
        /// </summary>
        private static GameObject Grid(SpawnMenu menu, string section) =>
            menu.GetComponentsInChildren<SpawnMenuSectionReference>(true).Single(s => s.sectionName.text == section).grid;

        [Fact]
        public void LoadPatchesAndListsTopLevelPngs()
        {
            // A PNG in a subfolder and a non-PNG file are both expected to be left out of the
            // list, which must hold only a.png.
            Directory.CreateDirectory(Path.Combine(Textures, "sub"));
            File.WriteAllText(Path.Combine(Textures, "note.txt"), "x");
            AddPng("sub/deep.png");
            Start("a.png");

            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(SpawnMenu).GetMethod("CreateButtons")).Postfixes);
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(SpawnMenu), "OnEnable")).Postfixes);
            Assert.Equal(new[] { "a.png" }, CustomTexPlugin.pngFiles.Select(Path.GetFileName));
        }

        [Fact]
        public void FirstSpawnableWithBrushBlockStaysTemplate()
        {
            Program host = Start();
            var other = new GameObject("Other");
            other.AddComponent<BrushBlock>();
            // Program's SANDBOX section already held Block with a BrushBlock; this later section's
            // BrushBlock must not replace that template.
            host.menu.CreateButtons(new[] { new SpawnableObject { name = "Other", gameObject = other } }, "EXTRA");

            Assert.Equal("Block", CustomTexPlugin.baseBlockTemplate.name);
        }

        [Fact]
        public void PlusButtonIsAddedOnceToSandboxGrid()
        {
            Program host = Start();
            // Turning the menu off and on runs OnEnable again, so a second pass must not add a
            // second button, which Single below would reject.
            host.menu.gameObject.SetActive(false);
            host.menu.gameObject.SetActive(true);

            GameObject grid = Grid(host.menu, "SANDBOX");
            Transform plus = grid.GetComponentsInChildren<Button>(true).Single(b => b.name == "CustomTexPlusBtn").transform;
            Image[] images = plus.gameObject.GetComponentsInChildren<Image>(true);
            // The root's own Image comes first, since GetComponentsInChildren collects an object's
            // components before its children's; every Image under it must be disabled.
            Assert.Equal(new Color(0.2f, 0.8f, 0.3f, 1f), images[0].color);
            Assert.All(images.Skip(1), i => Assert.False(i.enabled));
            Assert.False(plus.Find("Label").gameObject.activeSelf);
            var text = plus.Find("PlusText").GetComponent<TextMeshProUGUI>();
            Assert.Equal(("+", 48f), (text.text, text.fontSize));
            // The "+" text must reuse the font asset of the section title built by CreateButtons.
            Assert.Same(host.menu.gameObject.GetComponentInChildren<SpawnMenuSectionReference>().sectionName.font, text.font);
        }

        [Fact]
        public void PlusRescansOpensWindowAndHidesMenu()
        {
            Program host = Start("a.png");
            // Added after start, so a count of 2 shows that "+" scans the folder again.
            AddPng("b.png");
            host.Step("+");

            Assert.Equal(2, CustomTexPlugin.pngFiles.Length);
            Assert.True(CustomTexPlugin.showMenu);
            Assert.False(host.menu.gameObject.activeSelf);
        }

        [Fact]
        public void WindowSetsOptionsAndRefreshes()
        {
            Program host = Start("a.png");
            // Each label clicks the first control whose text contains it; "=2,5" types into the
            // text field, and the expected 2.5 shows a comma read as the decimal point.
            foreach (string line in new[] { "+", "ХРУПКОЕ", "БЕЗ КОЛЛИЗИИ", "РАСТЯНУТЬ", "=2,5" }) host.Step(line);
            Assert.True(CustomTexPlugin.isFragile && CustomTexPlugin.noCollision && !CustomTexPlugin.stretchTexture);
            Assert.Equal(2.5f, CustomTexPlugin.textureTiling);
            host.Step("=500");
            host.Step("=abc");
            // After "=500" and then "=abc" the value must be 100, so 500 is capped at 100 and the
            // unparsable text leaves it there.
            Assert.Equal(100f, CustomTexPlugin.textureTiling);

            AddPng("b.png");
            host.Step("Обновить");
            Assert.Equal(2, CustomTexPlugin.pngFiles.Length);
        }

        [Fact]
        public void EmptyFolderIsMadeAndShowsHint()
        {
            // Given no names, Start makes no folder, so the plug-in must create it on "+" and
            // print the hint.
            Start().Step("+");

            Assert.True(Directory.Exists(Textures));
            Assert.Contains("Нет .png файлов!", output.ToString());
        }

        [Fact]
        public void SpawnTexturesBlockInFrontOfCamera()
        {
            Program host = Start("a.png");
            host.Step("+");
            // Clicks the spawn button whose label contains the file name a.png.
            host.Step("Создать: a.png");

            GameObject go = Blocks("Block(Clone)").Single();
            // The camera sits at (0, 1, 0) facing (0, 0, 1), so (0, 1, 5) is five units straight
            // ahead of it.
            Assert.Equal(new Vector3(0f, 1f, 5f), go.transform.position);
            Assert.Equal(new Vector3(4f, 4f, 4f), go.transform.localScale);
            Assert.Equal(new Vector3(4f, 4f, 4f), go.GetComponent<BrushBlock>().DataSize);
            Material material = go.GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal((3, 2, TextureWrapMode.Clamp), (material.mainTexture.width, material.mainTexture.height, material.mainTexture.wrapMode));
            // The expected scales fit tiling divided by the block size 4: tiling 1 gives 0.25
            // here, and tiling 2 with stretch off gives 0.5 below.
            Assert.Equal(new Vector2(0.25f, 0.25f), material.mainTextureScale);
            // The template's own material must still have no texture, so the spawn textured a
            // copy.
            Assert.Null(CustomTexPlugin.baseBlockTemplate.gameObject.GetComponent<MeshRenderer>().sharedMaterial.mainTexture);
            Assert.False(CustomTexPlugin.showMenu);

            foreach (string line in new[] { "+", "РАСТЯНУТЬ", "=2", "Создать: a.png" }) host.Step(line);
            material = Blocks("Block(Clone)")[1].GetComponent<MeshRenderer>().sharedMaterial;
            Assert.Equal(TextureWrapMode.Repeat, material.mainTexture.wrapMode);
            Assert.Equal(new Vector2(0.5f, 0.5f), material.mainTextureScale);
        }

        [Fact]
        public void CloseLocksCursorUnlessPaused()
        {
            Program host = Start();
            host.Step("+");
            // Closing while not paused must lock and hide the cursor; after "pause" flips
            // OptionsManager.paused, closing must leave it free and visible.
            host.Step("Закрыть");
            Assert.False(CustomTexPlugin.showMenu);
            Assert.Equal((CursorLockMode.Locked, false), (Cursor.lockState, Cursor.visible));

            host.Step("pause");
            host.Step("+");
            host.Step("Закрыть");
            Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        }

        [Fact]
        public void SectionFallbackAndWarning()
        {
            Start();
            // This menu has no SANDBOX section, so the warning must already be printed by the
            // OnEnable that AddComponent runs.
            var menu = new GameObject("Menu").AddComponent<SpawnMenu>();
            Assert.Contains("Подходящая секция не найдена!", output.ToString());

            // The fallback: a section made later, WEAPONS here, must receive the "+" button.
            menu.CreateButtons(new SpawnableObject[0], "WEAPONS");
            Assert.Contains(Grid(menu, "WEAPONS").GetComponentsInChildren<Button>(true), b => b.name == "CustomTexPlusBtn");
        }

        [Fact]
        public void SpawnWithoutTemplateOrImageOrCamera()
        {
            Start("a.png");
            File.WriteAllText(Path.Combine(Textures, "bad.png"), "not a png");
            // With no template, undecodable data must make nothing, and a good PNG must make a
            // "Cube" with a SandboxProp and the Standard shader.
            CustomTexPlugin.baseBlockTemplate = null;
            CustomTexPlugin.SpawnCustomBlock(Path.Combine(Textures, "bad.png"));
            Assert.Empty(Blocks("Cube"));

            CustomTexPlugin.SpawnCustomBlock(Path.Combine(Textures, "a.png"));
            GameObject cube = Blocks("Cube").Single();
            Assert.NotNull(cube.GetComponent<Sandbox.SandboxProp>());
            Assert.Equal("Standard", cube.GetComponent<MeshRenderer>().sharedMaterial.shader.name);

            // Camera.main finds nothing once the camera's object is inactive, so this spawn must
            // add no second cube.
            Camera.main.gameObject.SetActive(false);
            CustomTexPlugin.SpawnCustomBlock(Path.Combine(Textures, "a.png"));
            Assert.Single(Blocks("Cube"));
        }

        [Fact]
        public void NoCollisionMakesTriggersAndFragileAddsOneBreakable()
        {
            Start("a.png");
            CustomTexPlugin.noCollision = CustomTexPlugin.isFragile = true;
            // An extra BoxCollider on the template shows that every collider, not only the
            // MeshCollider, must become a trigger.
            CustomTexPlugin.baseBlockTemplate.gameObject.AddComponent<BoxCollider>();
            CustomTexPlugin.SpawnCustomBlock(Path.Combine(Textures, "a.png"));
            // A Breakable added before the second spawn checks that fragile gives no second one to
            // a clone that already has it.
            CustomTexPlugin.baseBlockTemplate.gameObject.AddComponent<Breakable>();
            CustomTexPlugin.SpawnCustomBlock(Path.Combine(Textures, "a.png"));

            GameObject[] blocks = Blocks("Block(Clone)");
            Assert.True(blocks[0].GetComponent<MeshCollider>().convex);
            Assert.All(blocks[0].GetComponentsInChildren<Collider>(), c => Assert.True(c.isTrigger));
            Assert.All(blocks, b => Assert.Single(b.GetComponentsInChildren<Breakable>()));
        }
    }
}
