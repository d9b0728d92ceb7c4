/*
 * Adds a custom-texture block spawner to the sandbox spawn menu. Harmony postfixes on SpawnMenu
 * remember the first listed spawnable that contains a BrushBlock as a template, and insert a green
 * "+" button into a section grid. Clicking that button rescans the PNG folder, sets the shared
 * showMenu flag and hides the spawn menu. OnGUI then draws an IMGUI window while showMenu is true,
 * and its options live in static fields that SpawnCustomBlock reads. Picking a file spawns a 4x4x4
 * block five units ahead of the main camera, textured with that image, then closes the window.
 */
using System;
using System.IO;
using System.Globalization;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CustomTexBlocks
{
    [BepInPlugin("com.custom.texblocks", "Custom Texture Blocks", "1.2.0")]
    public class CustomTexPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The spawn-menu patch sets this to true when the "+" button is clicked; OnGUI draws
        /// nothing while it is false.
        /// </summary>
        public static bool showMenu = false;
        public static bool isFragile = false;
        public static bool noCollision = false;
        /// <summary>
        /// Holds the full paths of the PNGs found by RefreshFiles; it starts empty, so OnGUI shows
        /// the hint label until a scan finds files.
        /// </summary>
        public static string[] pngFiles = new string[0];
        public static Vector2 scrollPos = Vector2.zero;
        public static string folderPath;
        /// <summary>
        /// The CreateButtons postfix fills this with the first spawnable that contains a
        /// BrushBlock; while it is null, spawning falls back to a plain cube.
        /// </summary>
        public static SpawnableObject baseBlockTemplate = null;

        public static bool stretchTexture = true;
        /// <summary>
        /// The tiling factor is used only when stretchTexture is false, and the text-field parsing
        /// keeps it within 0.01 to 100.
        /// </summary>
        public static float textureTiling = 1.0f;
        /// <summary>
        /// The raw text of the scale field is kept apart from the number, so a half-typed or
        /// invalid entry stays editable without changing textureTiling.
        /// </summary>
        public static string textureTilingInput = "1.0";

        void Awake()
        {
            try
            {
                // PatchAll applies every HarmonyPatch class in this assembly, including
                // SpawnMenuPlusPatch.
                Harmony harmony = new Harmony("com.custom.texblocks");
                harmony.PatchAll();
                Logger.LogInfo("Harmony патчи успешно применены!");

                // Images come from a CustomTextures folder under the BepInEx plugins directory,
                // which is created here if it is missing.
                folderPath = Path.Combine(Paths.PluginPath, "CustomTextures");

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                RefreshFiles();
            }
            catch (Exception e)
            {
                // Startup failures are logged instead of being propagated out of Awake.
                Logger.LogError($"Ошибка при запуске CustomTexBlocks: {e}");
            }
        }

        /// <summary>
        /// Replaces pngFiles with the folder's top-level .png paths; if the folder path is unset or
        /// missing, the previous list is kept.
        /// </summary>
        public static void RefreshFiles()
        {
            if (!string.IsNullOrEmpty(folderPath) && Directory.Exists(folderPath))
            {
                pngFiles = Directory.GetFiles(folderPath, "*.png");
            }
        }

        void OnGUI()
        {
            // OnGUI can run several times per frame, so the whole window is rebuilt on each call
            // from the static state.
            if (!showMenu) return;

            // The cursor is unlocked and shown on every draw so that the window stays clickable
            // while it is open.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // Centers a 420x540 window; on a 1920x1080 screen its top-left corner is at (750,
            // 270).
            Rect windowRect = new Rect(Screen.width / 2f - 210f, Screen.height / 2f - 270f, 420, 540);
            GUI.Box(windowRect, "КАСТОМНЫЙ БЛОК (PNG)");

            GUILayout.BeginArea(new Rect(windowRect.x + 15, windowRect.y + 30, windowRect.width - 30, windowRect.height - 45));

            isFragile = GUILayout.Toggle(isFragile, " ХРУПКОЕ (разбивается от выстрелов/взрывов)");
            noCollision = GUILayout.Toggle(noCollision, " БЕЗ КОЛЛИЗИИ (проходимый, но размер меняется)");

            GUILayout.Space(8);
            stretchTexture = GUILayout.Toggle(stretchTexture, " РАСТЯНУТЬ ТЕКСТУРУ НА ВЕСЬ БЛОК (1x1)");
            if (!stretchTexture)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Масштаб текстуры (0.01 - 100):", GUILayout.Width(210));
                textureTilingInput = GUILayout.TextField(textureTilingInput, 10, GUILayout.Width(80));
                float parsed;
                // Commas become dots and the invariant culture is used, so "2,5" and "2.5" both
                // give 2.5. Unparseable text leaves the previous textureTiling, and values are
                // clamped, so 500 becomes 100.
                if (float.TryParse(textureTilingInput.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
                {
                    textureTiling = Mathf.Clamp(parsed, 0.01f, 100f);
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.Space(10);

            if (GUILayout.Button("Обновить список PNG (BepInEx/plugins/CustomTextures)"))
            {
                RefreshFiles();
            }

            GUILayout.Space(8);

            scrollPos = GUILayout.BeginScrollView(scrollPos, GUILayout.Height(280));
            if (pngFiles == null || pngFiles.Length == 0)
            {
                GUILayout.Label("Нет .png файлов! Положи картинки в:\n" + folderPath);
            }
            else
            {
                // Creates one spawn button per file, labeled with the file name only.
                for (int i = 0; i < pngFiles.Length; i++)
                {
                    string fileName = Path.GetFileName(pngFiles[i]);
                    if (GUILayout.Button("Создать: " + fileName, GUILayout.Height(30)))
                    {
                        // The block spawns before the window closes; a missing or undecodable file
                        // spawns nothing but the window still closes.
                        SpawnCustomBlock(pngFiles[i]);
                        CloseMenu();
                    }
                }
            }
            GUILayout.EndScrollView();

            GUILayout.Space(10);
            if (GUILayout.Button("Закрыть", GUILayout.Height(28)))
            {
                CloseMenu();
            }

            GUILayout.EndArea();
        }

        public static void SpawnCustomBlock(string path)
        {
            // A main camera is needed for placement; without one, or if the file was deleted since
            // the last scan, nothing is spawned.
            if (Camera.main == null || !File.Exists(path)) return;

            byte[] bytes = File.ReadAllBytes(path);
            // LoadImage replaces the initial 2x2 size with the decoded image's size, and it
            // returns false for data it cannot decode.
            Texture2D tex = new Texture2D(2, 2);
            if (!tex.LoadImage(bytes)) return;

            // Clamp suits the single stretched copy, while Repeat lets scaled UVs tile the image.
            tex.wrapMode = stretchTexture ? TextureWrapMode.Clamp : TextureWrapMode.Repeat;

            // The block is placed five units in front of the camera with no rotation.
            Vector3 pos = Camera.main.transform.position + Camera.main.transform.forward * 5f;
            GameObject go;

            if (baseBlockTemplate != null && baseBlockTemplate.gameObject != null)
            {
                // Instantiating the template keeps the game's own components on the new block.
                go = UnityEngine.Object.Instantiate(baseBlockTemplate.gameObject, pos, Quaternion.identity);
            }
            else
            {
                go = GameObject.CreatePrimitive(PrimitiveType.Cube);
                go.transform.position = pos;
                go.AddComponent<Sandbox.SandboxProp>();
            }

            // The scale is fixed at 4 on every axis, whichever path created the block.
            go.transform.localScale = new Vector3(4f, 4f, 4f);

            var brush = go.GetComponentInChildren<BrushBlock>(true);
            if (brush != null)
            {
                // DataSize gets the same 4x4x4 scale as the transform.
                brush.DataSize = go.transform.localScale;
            }

            float tiling = Mathf.Clamp(textureTiling, 0.01f, 100f);
            // Stretch mode always uses 0.25, while tiling mode multiplies 0.25 by the clamped
            // factor; for example, 2 gives 0.5 and 0.01 gives 0.0025.
            Vector2 finalTextureScale = stretchTexture ? new Vector2(0.25f, 0.25f) : new Vector2(0.25f * tiling, 0.25f * tiling);

            // Inactive children are included, so every renderer under the block gets the image.
            var renderers = go.GetComponentsInChildren<Renderer>(true);
            foreach (var r in renderers)
            {
                Material mat;
                if (r.sharedMaterial != null)
                {
                    // The shared material is copied so the texture change applies to this block
                    // only and not to other objects using that material.
                    mat = new Material(r.sharedMaterial);
                }
                else
                {
                    // Tries a game-specific shader first, then Standard, then Unlit/Texture, and
                    // takes the first one found.
                    Shader shader = Shader.Find("ULTRAKILL/Master") ?? Shader.Find("Standard") ?? Shader.Find("Unlit/Texture");
                    mat = new Material(shader);
                }
                mat.mainTexture = tex;
                mat.mainTextureScale = finalTextureScale;
                r.material = mat;
            }

            // Trigger colliders stop physical blocking; Unity requires a MeshCollider to be convex
            // before it can act as a trigger.
            if (noCollision)
            {
                var cols = go.GetComponentsInChildren<Collider>(true);
                foreach (var c in cols)
                {
                    if (c is MeshCollider mc) mc.convex = true;
                    c.isTrigger = true;
                }
            }

            // Breakable is added only when the fragile option is on and the root has none, so a
            // template that already has one keeps it either way.
            if (isFragile && go.GetComponent<Breakable>() == null)
            {
                go.AddComponent<Breakable>();
            }
        }

        /// <summary>
        /// Hides the window, and relocks the cursor only when an OptionsManager exists and the game
        /// is not paused, so a paused game keeps a free cursor.
        /// </summary>
        private void CloseMenu()
        {
            showMenu = false;
            if (MonoSingleton<OptionsManager>.Instance != null && !MonoSingleton<OptionsManager>.Instance.paused)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
        }
    }

    /// <summary>
    /// These postfixes on SpawnMenu capture a block template and inject the "+" button.
    /// </summary>
    [HarmonyPatch(typeof(SpawnMenu))]
    public class SpawnMenuPlusPatch
    {
        [HarmonyPatch("OnEnable")]
        [HarmonyPostfix]
        public static void OnEnablePostfix(SpawnMenu __instance)
        {
            UnityEngine.Debug.Log("[CustomTexBlocks] SpawnMenu.OnEnable сработал!");
            // Runs after each enable of the spawn menu; TryAddPlusButton does nothing further if
            // the button already exists in the chosen grid.
            TryAddPlusButton(__instance);
        }

        [HarmonyPatch("CreateButtons")]
        [HarmonyPostfix]
        public static void CreateButtonsPostfix(SpawnMenu __instance, SpawnableObject[] list, string sectionName)
        {
            UnityEngine.Debug.Log("[CustomTexBlocks] SpawnMenu.CreateButtons сработал! Секция: " + sectionName);

            // Across all CreateButtons calls, only the first spawnable found with a BrushBlock
            // becomes the template, and later calls leave it unchanged.
            if (CustomTexPlugin.baseBlockTemplate == null && list != null)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i] != null && list[i].gameObject != null)
                    {
                        if (list[i].gameObject.GetComponentInChildren<BrushBlock>() != null)
                        {
                            CustomTexPlugin.baseBlockTemplate = list[i];
                            UnityEngine.Debug.Log("[CustomTexBlocks] Найден baseBlockTemplate: " + list[i].name);
                            break;
                        }
                    }
                }
            }

            // The button is attempted here as well as in OnEnable, and the name check below
            // prevents duplicates.
            TryAddPlusButton(__instance);
        }

        private static void TryAddPlusButton(SpawnMenu menu)
        {
            if (menu == null) return;

            var sections = menu.GetComponentsInChildren<SpawnMenuSectionReference>(true);
            UnityEngine.Debug.Log($"[CustomTexBlocks] Найдено секций: {sections.Length}");

            SpawnMenuSectionReference target = null;

            // Keeps the last active section whose title contains SANDBOX, ignoring case.
            foreach (var s in sections)
            {
                string title = s.sectionName != null ? s.sectionName.text : "null";
                UnityEngine.Debug.Log($"[CustomTexBlocks] Секция: obj='{s.gameObject.name}', active={s.gameObject.activeInHierarchy}, text='{title}'");

                if (s.gameObject.activeInHierarchy && title.IndexOf("SANDBOX", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    target = s;
                }
            }

            if (target == null)
            {
                // As a fallback, scans from the end for the last active section that has both a
                // grid and a button to clone.
                for (int i = sections.Length - 1; i >= 0; i--)
                {
                    if (sections[i].gameObject.activeInHierarchy && sections[i].grid != null && sections[i].button != null)
                    {
                        target = sections[i];
                        break;
                    }
                }
            }

            if (target == null || target.button == null || target.grid == null)
            {
                UnityEngine.Debug.LogWarning("[CustomTexBlocks] Подходящая секция не найдена!");
                return;
            }

            // The name check makes repeated calls add at most one "+" button per grid.
            if (target.grid.transform.Find("CustomTexPlusBtn") != null) return;

            // Clones the section's own button so the "+" takes its size and style; passing false
            // keeps the clone's local layout under the grid.
            Button newBtn = UnityEngine.Object.Instantiate(target.button, target.grid.transform, false);
            newBtn.name = "CustomTexPlusBtn";
            newBtn.gameObject.SetActive(true);

            Image[] images = newBtn.GetComponentsInChildren<Image>(true);
            if (images.Length > 0)
            {
                // The first Image found, which is the button's own Image when it has one, is
                // tinted green, and every other Image is hidden.
                images[0].color = new Color(0.2f, 0.8f, 0.3f, 1f);
            }
            for (int i = 1; i < images.Length; i++)
            {
                images[i].enabled = false;
            }

            var graphics = newBtn.GetComponentsInChildren<Graphic>(true);
            foreach (var graphic in graphics)
            {
                if (graphic is Text || graphic is TMP_Text)
                {
                    // Hides each legacy or TMP text label so only the new "+" text shows.
                    graphic.gameObject.SetActive(false);
                }
            }

            GameObject textObj = new GameObject("PlusText");
            textObj.transform.SetParent(newBtn.transform, false);
            TextMeshProUGUI tmp = textObj.AddComponent<TextMeshProUGUI>();
            tmp.text = "+";
            if (target.sectionName != null) tmp.font = target.sectionName.font;
            tmp.fontSize = 48f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = Color.white;

            // Stretches the label to fill the whole button with zero margins.
            RectTransform rt = tmp.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            // Listeners copied from the cloned button are cleared, so only the window-opening
            // action runs.
            newBtn.onClick.RemoveAllListeners();
            newBtn.onClick.AddListener(() => {
                // Rescans before opening so that newly added files appear, then hides the spawn
                // menu, and OnGUI starts drawing the window on its next call.
                CustomTexPlugin.RefreshFiles();
                CustomTexPlugin.showMenu = true;
                menu.gameObject.SetActive(false);
            });

            UnityEngine.Debug.Log("[CustomTexBlocks] Кнопка '+' успешно создана!");
        }
    }
}
