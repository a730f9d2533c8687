/*
 * Builds the shared scene that the example and the tests use. It creates an ObjectDB holding Wood,
 * Stone and Resin item objects, a drawer stocked with 20 Wood at x 4, an empty drawer at x -4 and
 * a chest at z 4. Every piece comes from AddPiece, which adds a ZNetView and a Piece before the
 * caller adds its Drawer or Container.
 */
using BetrValheim.Drawers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

/// <summary>The small world that the example and the tests play in.</summary>
public static class World
{
    public static ObjectDB Items { get; private set; }
    /// <summary>Assigned to Wood and holding 20.</summary>
    public static Drawer Stocked { get; private set; }
    public static Drawer Empty { get; private set; }
    public static Container Chest { get; private set; }

    public static void Build()
    {
        Items = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        foreach (var (prefab, sharedName) in new[] { ("Wood", "$item_wood"), ("Stone", "$item_stone"), ("Resin", "$item_resin") })
        {
            var item = new GameObject(prefab);
            // Each item object is moved to the default Scene value, out of the active scene that
            // the pieces are created in.
            SceneManager.MoveGameObjectToScene(item, default);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = sharedName;
            Items.m_items.Add(item);
        }
        // Both drawers sit exactly 4 units from the origin, and the API range test relies on that
        // distance.
        Stocked = AddDrawer("piece_drawer_wood", new Vector3(4f, 0f, 0f));
        Stocked.Deposit("Wood", 20, true);
        Empty = AddDrawer("piece_drawer_empty", new Vector3(-4f, 0f, 0f));
        Chest = AddChest("piece_chest_wood", new Vector3(0f, 0f, 4f));
    }

    public static Drawer AddDrawer(string name, Vector3 position) => AddPiece(name, position).AddComponent<Drawer>();

    public static Container AddChest(string name, Vector3 position) => AddPiece(name, position).AddComponent<Container>();

    private static GameObject AddPiece(string name, Vector3 position)
    {
        var piece = new GameObject(name);
        piece.transform.position = position;
        piece.AddComponent<ZNetView>();
        piece.AddComponent<Piece>();
        return piece;
    }
}
