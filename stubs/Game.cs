// Stand-in for the game's own classes, as the plug-in uses them; the spawn menu builds the
// section layout that the "+" patch looks for.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SpawnableObject : ScriptableObject
{
    public GameObject gameObject;
}

public class BrushBlock : MonoBehaviour
{
    public Vector3 DataSize;
}

public class Breakable : MonoBehaviour
{
}

namespace Sandbox
{
    public class SandboxProp : MonoBehaviour
    {
    }
}

public class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
{
    public static T Instance { get; private set; }

    protected virtual void Awake()
    {
        Instance = (T)this;
    }
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;
}

public class SpawnMenuSectionReference : MonoBehaviour
{
    public TMP_Text sectionName;
    public GameObject grid;
    public Button button;
}

public class SpawnMenu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
    }

    // Builds one section: its title, a grid with a button per spawnable, and the inactive
    // template button that the grid's buttons are cloned from.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateButtons(SpawnableObject[] list, string sectionName)
    {
        var section = new GameObject(sectionName);
        section.transform.SetParent(transform, false);
        var reference = section.AddComponent<SpawnMenuSectionReference>();

        var title = new GameObject("Title");
        title.transform.SetParent(section.transform, false);
        reference.sectionName = title.AddComponent<TextMeshProUGUI>();
        reference.sectionName.text = sectionName;
        reference.sectionName.font = new TMP_FontAsset { name = "SectionFont" };

        reference.grid = new GameObject("Grid");
        reference.grid.transform.SetParent(section.transform, false);

        var template = new GameObject("Button");
        template.transform.SetParent(section.transform, false);
        template.AddComponent<Image>();
        reference.button = template.AddComponent<Button>();
        var icon = new GameObject("Icon");
        icon.transform.SetParent(template.transform, false);
        icon.AddComponent<Image>();
        var label = new GameObject("Label");
        label.transform.SetParent(template.transform, false);
        label.AddComponent<TextMeshProUGUI>();
        template.SetActive(false);

        foreach (SpawnableObject item in list)
        {
            Button b = Instantiate(reference.button, reference.grid.transform, false);
            b.name = item.name;
            b.GetComponentsInChildren<TMP_Text>(true)[0].text = item.name;
            b.gameObject.SetActive(true);
        }
    }
}
