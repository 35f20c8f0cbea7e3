/*
 * Server-side request handling for portable tents whose interiors are rooms on a fixed grid high
 * above the map. Clients call Send or Place, which route a package to the server holding an action
 * code, the player's ZDOID and a 32-character hex id. Receive validates the package, consults a
 * lazily built index of room records and answers through Respond on the reply channel. Each room
 * ZDO's "shell", "entrance", "deployed" and "tentOwner" values tie it to its exterior object, and
 * occupants tracks which player last entered which room. Reset must run whenever the RPC instance
 * changes so the index is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PocketTent
{
    public static class Network
    {
        private const string Request = Plugin.Id + ".request";
        private const string Reply = Plugin.Id + ".reply";
        /// <summary>
        /// Read by reflection on every access, and 0 while no routed RPC instance exists.
        /// </summary>
        public static long ServerId => ZRoutedRpc.instance == null
            ? 0 : (long)AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID").Invoke(ZRoutedRpc.instance, null);

        /// <summary>
        /// Bounding box around every Room position: slots 0 to 624 give x and z from 4000 to 7072
        /// at y 9000, all inside 3900..7500 and 8990..9050, so a position here counts as being in
        /// some room.
        /// </summary>
        public static bool InRoomBand(Vector3 p) =>
            p.y > 8990 && p.y < 9050 && p.x >= 3900 && p.x <= 7500 && p.z >= 3900 && p.z <= 7500;
        /// <summary>
        /// Lays slots out in rows of 25 at 128-unit spacing; slot 27 gives x = 4000 + 2*128 = 4256
        /// and z = 4000 + 1*128 = 4128.
        /// </summary>
        public static Vector3 Room(int slot) =>
            new Vector3(4000 + (slot % 25 * 128), 9000, 4000 + (slot / 25 * 128));

        /// <summary>
        /// Clears server state so the next Find or Receive re-indexes from the current ZDOs.
        /// </summary>
        public static void Reset()
        {
            records.Clear(); occupants.Clear(); indexed = false;
        }

        public static void Register(ZRoutedRpc rpc)
        {
            rpc.Register<ZPackage>(Request, Receive);
            rpc.Register<ZPackage>(Reply, Client.Receive);
        }

        /// <summary>
        /// Builds the header Receive reads (action, player ZDOID, id) and silently does nothing
        /// without a local player or an RPC instance.
        /// </summary>
        public static void Send(int action, string id)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZRoutedRpc.instance == null) return;
            var pkg = new ZPackage();
            pkg.Write(action); pkg.Write(player.GetZDOID()); pkg.Write(id);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, Request, pkg);
        }

        private static readonly Dictionary<string, ZDO> records = new();
        private static readonly Dictionary<ZDOID, (string room, float seen)> occupants = new();
        private static bool indexed;
        public static string LastDiagnostic = "";
        /// <summary>
        /// Collects all record ZDOs, keeping only those with a 32-character id, then writes each
        /// matching exterior's uid into its record's "shell". The iterative call returns false
        /// until the scan is done, hence the empty loops, with the cursor reset between the two
        /// prefabs.
        /// </summary>
        private static void Index()
        {
            if (indexed) return;
            var zdos = new List<ZDO>();
            int cursor = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Record, zdos, ref cursor)) { }
            foreach (var z in zdos)
            {
                string id = z.GetString(Plugin.Key);
                // A later record with the same id overwrites an earlier one.
                if (id.Length == 32) records[id] = z;
            }
            var exteriors = new List<ZDO>();
            cursor = 0; while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(Plugin.Exterior, exteriors, ref cursor)) { }
            foreach (var ex in exteriors)
            {
                if (records.TryGetValue(ex.GetString(Plugin.Key), out ZDO record)) record.Set("shell", ex.m_uid);
            }
            indexed = true;
        }

        /// <summary>
        /// Action 6 carries the hammer's position and rotation after the common header, and Receive
        /// reads those extra fields only for this action. Unlike Send, this does not check for a
        /// local player.
        /// </summary>
        public static void Place(string id, Vector3 pos, Quaternion rotation)
        {
            var pkg = new ZPackage();
            pkg.Write(6); pkg.Write(Player.m_localPlayer.GetZDOID()); pkg.Write(id); pkg.Write(pos); pkg.Write(rotation);
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerId, Request, pkg);
        }

        /// <summary>
        /// Reply layout is action, id, room position, return position and text; callers pass peer 0
        /// to address every peer.
        /// </summary>
        private static void Respond(long peer, int action, string id, Vector3 room, Vector3 back, string text = "")
        {
            var pkg = new ZPackage();
            pkg.Write(action); pkg.Write(id); pkg.Write(room); pkg.Write(back); pkg.Write(text);
            ZRoutedRpc.instance.InvokeRoutedRPC(peer, Reply, pkg);
        }

        public static ZDO Find(string id)
        {
            Index();
            return records.TryGetValue(id, out ZDO record) ? record : null;
        }
        /// <summary>
        /// Forces a full re-index first, so rooms created since the last index are found, then
        /// returns the first record whose box (±8.2 in x, ±10.2 in z, -0.5 to 7 up) contains the
        /// point.
        /// </summary>
        public static ZDO FindRoomAt(Vector3 point)
        {
            indexed = false; Index();
            return records.Values.FirstOrDefault(z =>
            {
                Vector3 d = point - z.GetPosition();
                return Math.Abs(d.x) < 8.2f && Math.Abs(d.z) < 10.2f && d.y > -0.5f && d.y < 7f;
            });
        }

        /// <summary>
        /// Drops occupant entries whose player no longer has a character ZDO. The room then counts
        /// as busy if any remaining occupant is registered to it or any character stands within 30
        /// units of the record. A player 25 units away counts even without having entered.
        /// </summary>
        public static bool Occupied(string id, ZDO record)
        {
            var players = ZNet.instance.GetAllCharacterZDOS();
            var live = new HashSet<ZDOID>(players.Select(p => p.m_uid));
            foreach (var occupant in occupants.Keys.ToArray()) if (!live.Contains(occupant)) occupants.Remove(occupant);
            return occupants.Any(p => p.Value.room == id) || players.Any(p =>
                Vector3.Distance(p.GetPosition(), record.GetPosition()) < 30);
        }

        /// <summary>
        /// Runs only on the server. Packages over 160 bytes, ids that are not 32 hex digits, and
        /// players whose ZDO is missing or not owned by the sending peer are dropped without a
        /// reply. Later validation failures answer through Tell with action 0.
        /// </summary>
        public static void Receive(long sender, ZPackage pkg)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // Any malformed package or game error is caught at the end; its text goes to
            // LastDiagnostic and a warning is logged.
            try
            {
                if (pkg.GetArray().Length > 160) return;
                LastDiagnostic = "Received request";
                int action = pkg.ReadInt(); ZDOID playerId = pkg.ReadZDOID(); string requestedId = pkg.ReadString();
                // Only action 6 carries a position and rotation, so other actions must not read
                // past the id.
                Vector3 requestedPos = action == 6 ? pkg.ReadVector3() : Vector3.zero;
                Quaternion requestedRot = action == 6 ? pkg.ReadQuaternion() : Quaternion.identity;
                if (requestedId.Length != 32 || !Guid.TryParseExact(requestedId, "N", out _)) return;
                ZDO player = ZDOMan.instance.GetZDO(playerId);
                if (player == null || player.GetOwner() != sender) return;
                Index();
                records.TryGetValue(requestedId, out ZDO record);
                Vector3 playerPos = player.GetPosition();
                // Kept because the pitch branch may replace requestedId: replies to the sender
                // keep the id it sent, while broadcasts use the resolved one.
                string originalId = requestedId;
                void Tell(string diagnostic)
                {
                    LastDiagnostic = diagnostic; Respond(sender, 0, originalId, Vector3.zero, Vector3.zero, diagnostic);
                }

                // Actions 0 and 6 pitch a tent: 6 at the hammer's spot, 0 four units in front of
                // the player.
                if (action == 0 || action == 6)
                {
                    if (InRoomBand(playerPos)) { Tell("Can't be placed in a tent"); return; }
                    if (player.GetBool(ZDOVars.s_dead)) { Tell("Pitch the tent outside."); return; }
                    if (action == 6)
                    {
                        // The hammer target must be finite and within 8 units of the player.
                        if (float.IsNaN(requestedPos.sqrMagnitude) || float.IsInfinity(requestedPos.sqrMagnitude) ||
                            Vector3.Distance(playerPos, requestedPos) > 8f) return;
                    }
                    // Ownership uses the player id value stored on the character ZDO, and a zero
                    // id is refused.
                    long playerKey = player.GetLong(ZDOVars.s_playerID);
                    if (playerKey == 0) return;

                    // A player who already owns rooms always reuses the one whose id sorts first
                    // ordinally, whatever id the cloth carried. A player with no rooms whose
                    // requested id already names a record gets a new id and a new record instead.
                    var rooms = records.Where(pair => pair.Value.GetLong("tentOwner") == playerKey).ToArray();
                    if (rooms.Any(pair => pair.Value.GetBool("deployed")))
                    {
                        Tell("You already have a tent pitched. Pack it before placing another."); return;
                    }
                    if (rooms.Length > 0)
                    {
                        var keep = rooms.OrderBy(pair => pair.Key, StringComparer.Ordinal).First();
                        requestedId = keep.Key; record = keep.Value;
                    }
                    else if (record != null)
                    {
                        requestedId = Guid.NewGuid().ToString("N"); record = null;
                    }

                    Vector3 forward = player.GetRotation() * Vector3.forward;
                    Vector3 target = action == 6 ? requestedPos : playerPos + forward * 4f;
                    // Ground must be within 3 units of the player's height and at least 31 high; a
                    // player at 40 aiming at ground at 44 is refused.
                    target.y = ZoneSystem.instance.GetGroundHeight(target);
                    if (Math.Abs(target.y - playerPos.y) > 3f || target.y < 31f)
                    { Tell("Find level, dry ground outside."); return; }
                    if (!Terrain.CanLevel(target)) { Tell("Find gentler ground for the tent."); return; }
                    // New records take slot records.Count, so 625 slots fill the 25-by-25 grid.
                    if (record == null)
                    {
                        if (records.Count >= 625) { Tell("Prototype room limit reached."); return; }
                        var roomObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Plugin.Record),
                            Room(records.Count), Quaternion.identity);
                        roomObject.SetActive(true);
                        record = roomObject.GetComponent<ZNetView>().GetZDO();
                        record.Set(Plugin.Key, requestedId);
                        records[requestedId] = record;
                    }
                    record.Set("tentOwner", playerKey);
                    Terrain.Level(target);
                    // Only the yaw of the hammer rotation is kept, so the shell stands upright;
                    // action 0 uses identity.
                    Quaternion shellRot = action == 6 ? Quaternion.Euler(0, requestedRot.eulerAngles.y, 0) : Quaternion.identity;
                    var shellObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(Plugin.Exterior),
                        target, shellRot);
                    shellObject.SetActive(true);
                    ZDO shell = shellObject.GetComponent<ZNetView>().GetZDO();
                    shell.Set(Plugin.Key, requestedId);
                    // The entrance lies 4.3 units along the shell's forward direction from its
                    // origin. Action 1 requires the player within 6 units of it, and it is sent
                    // back as the return point.
                    record.Set("entrance", target + shellRot * Vector3.forward * 4.3f);
                    record.Set("shell", shell.m_uid);
                    record.Set("deployed", true);
                    // Broadcasts action 10 with the pitch spot as both positions, then sends
                    // action 7 to the requester with the room position and the pitch spot.
                    Respond(0, 10, requestedId, target, target);
                    LastDiagnostic = "Tent pitched. Interact with the opening to enter.";
                    Respond(sender, 7, originalId, record.GetPosition(), target, LastDiagnostic);
                    return;
                }
                // The remaining actions need an existing record; an id that was never indexed in
                // this world ends here.
                if (record == null) { Tell("This tent belongs to another world or is missing."); return; }
                Vector3 entrance = record.GetVec3("entrance", Vector3.zero);

                // Action 11 registers a player already standing inside the room box, using the
                // same bounds as FindRoomAt, and answers with 12.
                if (action == 11)
                {
                    if (!record.GetBool("deployed") || player.GetBool(ZDOVars.s_dead)) return;
                    Vector3 local = playerPos - record.GetPosition();
                    if (Math.Abs(local.x) > 8.2f || Math.Abs(local.z) > 10.2f || local.y < -0.5f || local.y > 7)
                        return;
                    occupants[playerId] = (requestedId, Time.unscaledTime);
                    Respond(sender, 12, requestedId, record.GetPosition(), entrance);
                    return;
                }
                // Action 1 enters from outside. In the shell's local frame the player must be 2.4
                // to 6.5 units ahead and at most 2 units sideways. With the shell at the origin
                // facing +z, a player at (1, 0, 4) passes and one at (0, 0, 7) fails.
                if (action == 1)
                {
                    if (!record.GetBool("deployed") || player.GetBool(ZDOVars.s_dead) ||
                        Vector3.Distance(playerPos, entrance) > 6) return;
                    ZDO shell = ZDOMan.instance.GetZDO(record.GetZDOID("shell"));
                    if (shell == null) return;
                    Vector3 local = Quaternion.Inverse(shell.GetRotation()) * (playerPos - shell.GetPosition());
                    if (local.z < 2.4f || local.z > 6.5f || Math.Abs(local.x) > 2)
                        return;
                    // Records which room the player is in; exit (2), refresh (4) and Occupied all
                    // rely on this entry.
                    occupants[playerId] = (requestedId, Time.unscaledTime);
                    Respond(sender, 1, requestedId, record.GetPosition(), entrance);
                }
                else if (action == 2)
                {
                    // Exit is granted only to a player registered in this same room.
                    if (!occupants.TryGetValue(playerId, out var occupant) || occupant.room != requestedId) { LastDiagnostic = "Exit denied: player is not registered in room"; return; }
                    Respond(sender, 2, requestedId, record.GetPosition(), entrance);
                }
                else if (action == 3)
                {
                    // Packing requires a deployed tent and the player near the shell body.
                    // TentBody.Box.SqrDistance of the shell-local position must not exceed 36. The
                    // player must also own the tent, and the room must be empty.
                    if (!record.GetBool("deployed")) return;
                    ZDO shell = ZDOMan.instance.GetZDO(record.GetZDOID("shell"));
                    if (shell == null) return;
                    Vector3 localPlayer = Quaternion.Inverse(shell.GetRotation()) * (playerPos - shell.GetPosition());
                    if (TentBody.Box.SqrDistance(localPlayer) > 36f) return;
                    if (record.GetLong("tentOwner") != player.GetLong(ZDOVars.s_playerID))
                    { Tell("Only the tent owner can pack it."); return; }
                    if (Occupied(requestedId, record))
                    {
                        Tell("Someone is still inside. The tent cannot be packed."); return;
                    }
                    // The dropped cloth carries the tent id in its custom data. The record is
                    // kept: only "deployed" is cleared and the shell is destroyed.
                    Vector3 restore = shell.GetPosition();
                    GameObject bundlePrefab = ObjectDB.instance.GetItemPrefab(Plugin.Bundle);
                    ItemDrop.ItemData clone = bundlePrefab.GetComponent<ItemDrop>().m_itemData.Clone();
                    clone.m_dropPrefab = bundlePrefab; clone.m_stack = 1;
                    clone.m_customData[Plugin.Key] = requestedId;
                    ItemDrop.DropItem(clone, 1, entrance + Vector3.up * 0.3f, Quaternion.identity);
                    record.Set("deployed", false);
                    // The server claims the shell ZDO before destroying it.
                    shell.SetOwner(ZNet.GetUID()); ZDOMan.instance.DestroyZDO(shell);
                    Respond(0, 9, requestedId, restore, entrance);
                    Tell("Tent packed. Use the hammer to pitch it elsewhere.");
                }
                else if (action == 5)
                {
                    // Action 5 clears occupancy only once the player is outside the room band.
                    // Action 4 refreshes the timestamp only for a player already registered in
                    // that room.
                    if (!InRoomBand(playerPos)) occupants.Remove(playerId);
                }
                else if (action == 4 && occupants.TryGetValue(playerId, out var current)
                    && current.room == requestedId)
                    occupants[playerId] = (requestedId, Time.unscaledTime);
            }
            catch (Exception e) { LastDiagnostic = e.ToString(); UnityEngine.Debug.LogWarning("Pocket Tent request: " + e.Message); }
        }
    }
}
