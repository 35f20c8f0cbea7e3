/*
 * Tests run the PocketTent plug-in in a small simulated game world and check what a player sees.
 * Each test instance captures console output, clears the static world, adds the plug-in as the mod
 * loader would and starts the world. Helpers craft the tent cloth, pitch the tent in front of the
 * player, walk through its opening, and send routed requests as another peer's player would. The
 * facts then cover registration and crafting, where the tent may be pitched, packing and
 * re-pitching the same room, entering and leaving the room, and logging out, dying and spawning
 * inside it.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using PocketTent;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The game's state is static: one world at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TentTests
{
    /// <summary>
    /// The piece name the hammer builds and the routed RPC name that Ask delivers requests under.
    /// </summary>
    const string Tent = "PocketTentPlacement", Request = "selbedor.pockettent.request";
    /// <summary>
    /// Collects everything written to the console for this test; the assertions search it with
    /// Contains, so a message matches whether it was written last or earlier in the same test.
    /// </summary>
    readonly StringWriter shown = new StringWriter();
    Player P => Player.m_localPlayer;

    // As the host does: the plug-in added as BepInEx adds it, then the world.
    public TentTests()
    {
        // Output is redirected before the world is cleared, so nothing from an earlier test's
        // world reaches this writer; xUnit builds a new instance for every test.
        System.Console.SetOut(shown); World.Clear();
        // The plug-in's object is active, so AddComponent sends Awake at once, before World.Start.
        new GameObject("BepInEx_Manager").AddComponent<Plugin>(); World.Start();
    }
    /// <summary>
    /// Adds exactly the amounts the recipe asks for (checked in the first test), so each call can
    /// craft one cloth; two calls leave two cloths.
    /// </summary>
    bool Craft()
    {
        foreach (var (name, amount) in new[] { ("SurtlingCore", 2), ("GreydwarfEye", 10), ("DeerHide", 20) })
            P.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(name), amount);
        return P.Craft(ObjectDB.instance.GetRecipe(Cloth().m_itemData));
    }
    static ItemDrop Cloth() => ObjectDB.instance.GetItemPrefab(Plugin.Bundle).GetComponent<ItemDrop>();
    int Cloths() => P.GetInventory().CountItems("Tent Cloth");
    /// <summary>
    /// SingleOrDefault throws if two tents exist, so every use also checks that at most one is
    /// pitched.
    /// </summary>
    static TentBody Pitched() => Object.FindObjectsByType<TentBody>(FindObjectsSortMode.None).SingleOrDefault();
    static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
    /// <summary>
    /// Returns the string kept under Plugin.Key on the tent's ZDO; the tests use it as the room's
    /// id for Network.Find, for Ask and for the dropped cloth's custom data.
    /// </summary>
    string Pitch(float x, float heading)
    {
        World.Go(x, 0, heading); Craft(); World.Build(Tent);
        return Zdo(Pitched()).GetString(Plugin.Key);
    }
    /// <summary>
    /// 4.3 units along the tent's facing; a tent at (0, 32, 4) with heading 0 gives an entrance at
    /// (0, 32, 8.3).
    /// </summary>
    static Vector3 Entrance(TentBody tent) => tent.transform.position + tent.transform.rotation * Vector3.forward * 4.3f;
    void Enter()
    {
        TentBody tent = Pitched(); Vector3 at = Entrance(tent);
        // Standing at the entrance and turned 180 degrees from the tent's heading faces the player
        // back at the opening, so the hovered object is what Interact uses.
        World.Go(at.x, at.z, tent.transform.rotation.eulerAngles.y + 180); Assert.True(P.Interact(P.GetHoverObject(), false, false));
    }
    // A request from another peer's player, delivered as the RPC delivers it.
    static void Ask(int action, ZDO player, string id)
    {
        // Writes the action, the player's uid and the id in that order; sender 2 is the same peer
        // that Stranger gives ownership to.
        var pkg = new ZPackage(); pkg.Write(action); pkg.Write(player.m_uid); pkg.Write(id);
        ZRoutedRpc.instance.HandleRoutedRPC(2, ZNet.GetUID(), Request, pkg);
    }
    static ZDO Stranger(Vector3 at)
    {
        // Owner 2 and player ID 99 make this a player of another peer, not the local one.
        ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "Player"); zdo.SetOwner(2); zdo.Set(ZDOVars.s_playerID, 99L); return zdo;
    }
    static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < .01f, expected + " != " + actual);

    [Fact]
    public void StartRegistersTheClothThePieceAndThePrefabsAndTheClothCanBeCrafted()
    {
        ItemDrop.SharedData cloth = Cloth().m_itemData.m_shared;
        Assert.Equal((1, 5f, 64), (cloth.m_maxStackSize, cloth.m_weight, cloth.m_icons[0].texture.width));
        Recipe recipe = ObjectDB.instance.GetRecipe(Cloth().m_itemData);
        Assert.Same(ZNetScene.instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>(), recipe.m_craftingStation);
        Assert.Equal(1, recipe.m_minStationLevel);
        Assert.Equal(new[] { "SurtlingCore 2", "GreydwarfEye 10", "DeerHide 20" }, recipe.m_resources.Select(r => r.m_resItem.gameObject.name + " " + r.m_amount));
        Piece piece = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.Single(g => g.name == Tent).GetComponent<Piece>();
        Assert.Equal((Piece.PieceCategory.Furniture, true), (piece.m_category, piece.m_groundOnly)); Assert.NotNull(piece.m_icon);
        Assert.NotNull(ZNetScene.instance.GetPrefab(Plugin.Record).GetComponent<ZNetView>());
        Assert.NotNull(ZNetScene.instance.GetPrefab(Plugin.Exterior).GetComponent<TentBody>());

        // Without materials the craft fails; Craft() then supplies them and it succeeds.
        Assert.False(P.Craft(recipe));
        Assert.True(Craft());
        Assert.Equal(new[] { Plugin.Bundle }, P.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name));

        Assert.True(Harmony.HasAnyPatches(Plugin.Id));
        // Destroying the plug-in's object sends OnDestroy, since it was awoken, and that must take
        // the Harmony patches away.
        Object.Destroy(Object.FindObjectsByType<Plugin>(FindObjectsSortMode.None).Single().gameObject);
        Assert.False(Harmony.HasAnyPatches(Plugin.Id));
    }

    [Fact]
    public void TheClothIsUsedWithTheHammerAndPitchesOnlyOnLevelDryGround()
    {
        // With no cloth, Build must fail; && stops there, so Pitched is only read when a build
        // succeeded.
        Assert.False(World.Build(Tent) && Pitched());
        Assert.Contains("Requires one Tent Cloth", shown.ToString());
        Craft(); Craft();
        P.UseItem(P.GetInventory(), P.GetInventory().GetAllItems()[0], true);
        Assert.Contains("Use the hammer to place your tent.", shown.ToString());
        // Each case reshapes the ground ahead of the player, and each must be refused with its own
        // message without using a cloth or leaving a placement pending; the ground is reset to
        // base height after each case.
        foreach (var (x, z, radius, height, refusal) in new[] { (0f, 4f, 6f, 30f, "Find level, dry ground outside."), (0f, 4f, 6f, 35.5f, "Find level, dry ground outside."),
            (2f, 6f, 1f, 34f, "Find gentler ground for the tent.") })
        {
            World.Ground(x, z, radius, height); World.Build(Tent);
            Assert.Contains(refusal, shown.ToString()); Assert.Null(Pitched()); Assert.Equal(2, Cloths()); Assert.False(Client.PlacementPending);
            World.Ground(0, 4, 8, ZoneSystem.BaseHeight);
        }

        // Facing 90 degrees puts the piece 4 units along +x, so the tent lands at (4, 32, 0).
        World.Ground(3, 4, 1, 33); World.Go(0, 0, 90); World.Build(Tent);
        TentBody tent = Pitched();
        Near(new Vector3(4, 32, 0), tent.transform.position); Assert.Equal(90, tent.transform.rotation.eulerAngles.y, 1);
        Assert.Equal(32, ZoneSystem.instance.GetGroundHeight(new Vector3(3, 0, 4)));
        Assert.NotNull(tent.RemovalTarget);
        // The room record made for this first tent sits at Network.Room(0).
        Near(Network.Room(0), Network.Find(Zdo(tent).GetString(Plugin.Key)).GetPosition());
        Assert.Contains("[effect vfx_Place_wood_floor at (4.00, 32.00, 0.00)]", shown.ToString());
        Assert.Contains("Tent pitched. Interact with the opening to enter.", shown.ToString());
        Assert.Equal(1, Cloths());

        // A second tent is refused while one is pitched, and the spare cloth is kept.
        World.Build(Tent);
        Assert.Contains("You already have a tent pitched. Pack it before placing another.", shown.ToString()); Assert.Equal(1, Cloths());
    }

    [Fact]
    public void PackingReturnsTheClothAndItPitchesTheSameRoomAgain()
    {
        string id = Pitch(0, 0); Vector3 room = Network.Find(id).GetPosition();
        // The stranger is not the owner, so the pack request is refused and the refusal is read
        // from Network.LastDiagnostic.
        Ask(3, Stranger(new Vector3(0, 32, 9)), id);
        Assert.Equal("Only the tent owner can pack it.", Network.LastDiagnostic);
        // A stranger's ZDO at the room's position counts as someone inside and blocks packing
        // until it is destroyed.
        ZDO guest = Stranger(room);
        World.Go(0, 10, 180); Assert.True(P.RemovePiece());
        Assert.Contains("Someone is still inside. The tent cannot be packed.", shown.ToString()); Assert.NotNull(Pitched());
        ZDOMan.instance.DestroyZDO(guest);

        Assert.True(P.RemovePiece());
        Assert.Null(Pitched());
        ItemDrop drop = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Single();
        // The dropped cloth carries the tent's id, which is why pitching it again at x = 30 gives
        // the same id and leaves exactly one room record at the old room position.
        Near(new Vector3(0, 32.3f, 8.3f), drop.transform.position); Assert.Equal(id, drop.m_itemData.m_customData[Plugin.Key]);
        Assert.Contains("[effect vfx_SawDust at (0.00, 32.70, 4.00)]", shown.ToString());
        Assert.Contains("Tent packed. Use the hammer to pitch it elsewhere.", shown.ToString());

        World.Go(0, 8, 0); World.Pickup(); World.Go(30, 0, 0); World.Build(Tent);
        Assert.Equal(id, Zdo(Pitched()).GetString(Plugin.Key)); Near(new Vector3(30, 32, 4), Pitched().transform.position);
        var records = new System.Collections.Generic.List<ZDO>(); int index = 0;
        ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Record, records, ref index);
        Near(room, records.Single().GetPosition());
    }

    [Fact]
    public void TheOpeningLeadsIntoAWarmRoomToBuildInAndItsExitLeadsBack()
    {
        string id = Pitch(0, 0); Vector3 room = Network.Room(0), entrance = Entrance(Pitched());
        Enter();
        Near(room + new Vector3(0, .3f, -7), P.transform.position); Assert.True(Client.InsideRoom);
        // The diagnostic is cleared so its new value shows a request arrived during the 25 frames
        // (2.5 / 0.1) that follow.
        Network.LastDiagnostic = ""; Time.Run(2.5f);
        Assert.Equal("Received request", Network.LastDiagnostic);
        EnvSetup env = EnvMan.instance.GetCurrentEnvironment();
        Assert.Equal(("PocketTentWarmInterior", false, false, 0f), (env.m_name, env.m_isCold, env.m_isWet, env.m_windMax));
        Assert.Equal((false, 0f, 0f), (P.m_breathParticles.isPlaying, AudioMan.instance.m_windLoopSource.volume, AudioMan.instance.m_oceanAmbientSource.volume));

        // Standing 6 short of the room centre and facing +z, the floor is placed 4 ahead, at room
        // + (0, 0, -2).
        World.Go(room.x, room.z - 6, 0); Assert.True(World.Build("wood_floor")); Time.Run(1);
        WearNTear floor = Object.FindObjectsByType<WearNTear>(FindObjectsSortMode.None).Single();
        Near(room + new Vector3(0, 0, -2), floor.transform.position); Assert.Equal(100, Zdo(floor).GetFloat(ZDOVars.s_support));
        // The tent piece itself is refused inside a room.
        World.Build(Tent); Assert.Contains("Can't be placed in a tent", shown.ToString());

        // The stranger never entered, so an exit request for them is refused.
        Ask(2, Stranger(entrance), id);
        Assert.Equal("Exit denied: player is not registered in room", Network.LastDiagnostic);
        // At 7 units behind the room centre, facing back, the hovered object is the exit.
        World.Go(room.x, room.z - 7, 180); Assert.True(P.Interact(P.GetHoverObject(), false, false));
        Near(entrance, P.transform.position);
        Time.Run(2.5f);
        // After the frames run, the room object is gone, the outdoor weather is back and the
        // player's custom data is empty.
        Assert.False(Client.InsideRoom); Assert.Null(Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).FirstOrDefault(t => t.gameObject.name == "Tent room"));
        Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name); Assert.Empty(P.m_customData);
        World.Go(0, 10, 180); Assert.True(P.RemovePiece()); Assert.Null(Pitched());
    }

    [Fact]
    public void LoggingOutInsideComesBackAtTheEntranceAndABedInsideRejoinsTheRoom()
    {
        Pitch(0, 0); Vector3 room = Network.Room(0), entrance = Entrance(Pitched());
        // Relogging inside must not leave the player in the room: both the logout point and the
        // new position are the entrance.
        Enter(); World.Relog();
        Near(entrance, Game.instance.GetPlayerProfile().GetLogoutPoint().Value); Near(entrance, P.transform.position); Assert.False(Client.InsideRoom); Assert.Equal("Clear", EnvMan.instance.GetCurrentEnvironment().m_name);

        // The spawn point is set inside the room, so dying must bring the player back into it.
        Enter(); Time.Run(2.5f); Game.instance.GetPlayerProfile().SetCustomSpawnPoint(P.transform.position);
        World.Die();
        Near(room + new Vector3(0, .3f, -7), P.transform.position); Assert.True(Client.InsideRoom);
        Time.Run(2.5f); Assert.Equal("PocketTentWarmInterior", EnvMan.instance.GetCurrentEnvironment().m_name);

        // After leaving, a spawn at a point inside the room ends at the entrance instead.
        World.Leave(); Game.instance.SpawnPlayer(room + new Vector3(0, .3f, 6));
        Near(entrance, P.transform.position); Assert.False(Client.InsideRoom);
    }
}
