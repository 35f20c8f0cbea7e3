// The host's part: loads the plug-in as BepInEx does, starts the stand-in world, and turns each typed line into
// the player's action, printing what the player is shown.
using System;
using System.Globalization;
using System.Linq;
using PocketTent;
using UnityEngine;
using Object = UnityEngine.Object;

// The plug-in goes on before World.Start, so it is already present when that start fires
// PrefabManager's vanilla-prefabs event and spawns the player.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
World.Start();
// Commands run until standard input ends, when ReadLine gives null.
for (string line; (line = Console.ReadLine()) != null;)
{
    string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    // Blank lines are skipped without being echoed. Lines starting with # are echoed and then
    // ignored as comments.
    if (w.Length == 0) continue;
    Console.WriteLine("> " + line);
    if (w[0].StartsWith("#")) continue;
    // Reads the i-th word as a number in the invariant culture, so "1.5" parses on any locale. A
    // missing word gives the default instead, so "go 3 4" means heading 0. A malformed number
    // throws.
    float F(int i, float otherwise = 0) => w.Length > i ? float.Parse(w[i], CultureInfo.InvariantCulture) : otherwise;
    // The player and inventory are fetched again for each line, because die and relog spawn a new
    // Player and hand it the saved inventory.
    Player p = Player.m_localPlayer; Inventory inventory = p.GetInventory();
    // Finds the first inventory item whose drop prefab has the name given as the second word.
    ItemDrop.ItemData Held() => inventory.GetAllItems().Find(i => i.m_dropPrefab.name == w[1]);
    switch (w[0])
    {
        // The count defaults to 1, so "give Wood" adds one Wood.
        case "give": inventory.AddItem(ObjectDB.instance.GetItemPrefab(w[1]), (int)F(2, 1)); break;
        // The recipe is found by the shared display name of the prefab's item data, not by the
        // prefab name.
        case "craft": p.Craft(ObjectDB.instance.GetRecipe(ObjectDB.instance.GetItemPrefab(w[1]).GetComponent<ItemDrop>().m_itemData)); break;
        case "use": if (Held() is ItemDrop.ItemData item) p.UseItem(inventory, item, true); else Console.WriteLine("not in the inventory"); break;
        case "go": World.Go(F(1), F(2), F(3)); break;
        case "ground": World.Ground(F(1), F(2), F(3), F(4)); break;
        case "build": World.Build(w[1], F(2, 4)); break;
        case "interact": if (!p.Interact(p.GetHoverObject(), false, false)) Console.WriteLine("nothing to interact with"); break;
        case "remove": if (!p.RemovePiece()) Console.WriteLine("nothing to remove"); break;
        case "pickup": World.Pickup(); break;
        case "wait": Time.Run(F(1)); break;
        // die later respawns the player at the point stored here.
        case "bed": Game.instance.GetPlayerProfile().SetCustomSpawnPoint(p.transform.position); break;
        case "die": World.Die(); break;
        case "relog": World.Relog(); break;
        case "status":
            Console.WriteLine("position " + p.transform.position + ", heading " + p.transform.rotation.eulerAngles.y.ToString("F0", CultureInfo.InvariantCulture));
            foreach (ItemDrop.ItemData i in inventory.GetAllItems())
                Console.WriteLine("  item " + i.m_dropPrefab.name + " x" + i.m_stack + (i.m_customData.TryGetValue(Plugin.Key, out string id) ? " id " + id : ""));
            Console.WriteLine("environment " + EnvMan.instance.GetCurrentEnvironment().m_name + ", wind " + AudioMan.instance.m_windLoopSource.volume.ToString("F2", CultureInfo.InvariantCulture)
                + ", ocean " + AudioMan.instance.m_oceanAmbientSource.volume.ToString("F2", CultureInfo.InvariantCulture) + ", breath " + (p.m_breathParticles.isPlaying ? "on" : "off"));
            // Lists only the pieces within 10 units of the player.
            foreach (Piece piece in Object.FindObjectsByType<Piece>(FindObjectsSortMode.None).Where(x => Vector3.Distance(x.transform.position, p.transform.position) < 10))
                Console.WriteLine("  piece " + piece.m_name + " at " + piece.transform.position);
            break;
        default: Console.WriteLine("unknown command"); break;
    }
}
