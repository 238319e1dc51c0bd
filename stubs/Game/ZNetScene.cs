// Stand-in of the game's prefab registry (global namespace): once loaded it holds the vanilla
// prefabs the mod builds on, kept under an inactive object, and tells Jotunn they are available.
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene? instance;
    public readonly List<GameObject> m_prefabs = new();

    public GameObject? GetPrefab(string name) => m_prefabs.Find(p => p && p.name == name);

    /// <summary>
    /// Awake builds four box prefabs, while the game's ZNetScene registers the prefabs from the
    /// game's own assets.
    /// </summary>
    private void Awake()
    {
        instance = this;
        var root = new GameObject("_Prefabs");
        root.SetActive(false);
        root.transform.SetParent(transform, false);
        Material wood = Piece("piece_table_mat", new Color(.9f, .8f, .7f));
        m_prefabs.Add(Prefab(root, "piece_table", null, wood, new Vector3(0f, .95f, 0f), new Vector3(2f, .1f, 1f)));
        m_prefabs.Add(Prefab(root, "Tankard", "attach", Piece("tankard_mat", Color.white), new Vector3(0f, .1f, 0f), new Vector3(.1f, .2f, .1f)));
        m_prefabs.Add(Prefab(root, "MeadTasty", "model", Piece("mead_mat", Color.white), new Vector3(0f, .15f, 0f), new Vector3(.1f, .3f, .1f)));
        m_prefabs.Add(Prefab(root, "MeadHealthMinor", "model", Piece("mead_mat", Color.white), new Vector3(0f, .15f, 0f), new Vector3(.1f, .3f, .1f)));
        PrefabManager.RaiseVanillaPrefabsAvailable();
    }

    private static Material Piece(string name, Color color)
    {
        var material = new Material(Shader.Find("Custom/Piece")) { name = name, mainTexture = new Texture2D(256, 256, TextureFormat.RGBA32, true) };
        material.SetColor("_Color", color);
        return material;
    }

    /// <summary>A prefab whose mesh is a box, under a child named child when one is given.</summary>
    private static GameObject Prefab(GameObject root, string name, string? child, Material material, Vector3 position, Vector3 size)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(root.transform, false);
        Transform parent = prefab.transform;
        if (child != null)
        {
            parent = new GameObject(child).transform;
            parent.SetParent(prefab.transform, false);
        }
        GameObject mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
        mesh.transform.SetParent(parent, false);
        mesh.transform.localPosition = position;
        mesh.transform.localScale = size;
        mesh.GetComponent<MeshRenderer>().sharedMaterial = material;
        return prefab;
    }

    private void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
