/*
 * Registers the tent's content and hooks the game so tent actions become server requests. When
 * vanilla prefabs first become available, it adds the cloth item, the record and exterior network
 * prefabs, and the hammer piece. Each frame it rebinds the RPC handlers if the routed RPC instance
 * changed, then ticks the client and climate logic. Harmony prefixes turn cloth use, hammer
 * placement, removal and resource cost into Network requests, and further patches keep room
 * interiors buildable, fully supported and out of logout points.
 */
using System;
using System.IO;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace PocketTent
{
    /// <summary>
    /// Every connecting peer must run the same patch-level version.
    /// </summary>
    [BepInPlugin(Id, "BribevoTent", "0.1.1")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "selbedor.pockettent";
        public const string Bundle = "PocketTentBundle";
        public const string Record = "PocketTentRecord";
        public const string Exterior = "PocketTentExterior";
        /// <summary>
        /// Custom-data and ZDO string key holding a tent's 32-character id.
        /// </summary>
        public const string Key = Id + ".id";
        private Harmony harmony;
        /// <summary>
        /// Routed RPC instance the handlers are currently registered on.
        /// </summary>
        private ZRoutedRpc bound;

        private void Awake()
        {
            // Register waits for vanilla prefabs because it clones LeatherScraps and references
            // vanilla items and stations.
            harmony = new Harmony(Id); harmony.PatchAll(); PrefabManager.OnVanillaPrefabsAvailable += Register;
        }
        private void Register()
        {
            CustomItem item = new CustomItem(Bundle, "LeatherScraps", new ItemConfig {
                Name = "Tent Cloth", Description = "Used to pitch your tent with a hammer. Returned when you pack the tent. Its interior stays in this world.",
                CraftingStation = "piece_workbench", MinStationLevel = 1, Amount = 1,
                Requirements = new[] { new RequirementConfig("SurtlingCore", 2, 0, true), new RequirementConfig("GreydwarfEye", 10, 0, true), new RequirementConfig("DeerHide", 20, 0, true) } });
            // A max stack of 1 keeps one id per cloth in its custom data.
            item.ItemDrop.m_itemData.m_shared.m_maxStackSize = 1; item.ItemDrop.m_itemData.m_shared.m_weight = 5f;
            item.ItemDrop.m_itemData.m_shared.m_icons = new[] { LoadIcon("cloth") };
            BundleModel.Build(item.ItemDrop.gameObject); ItemManager.Instance.AddItem(item);

            // The record prefab is only a persistent network view; the exterior also gets a
            // TentBody and a removable Piece so the hammer can target it.
            AddNetworkPrefab(Record, false);
            AddNetworkPrefab(Exterior, true);

            CustomPiece piece = new CustomPiece("PocketTentPlacement", true, new PieceConfig {
                Name = "Bribevo's Tent", Description = "Requires one Tent Cloth. One tent per player. Remove with the hammer to recover the cloth and keep the interior.",
                PieceTable = "Hammer", Category = "Furniture", Requirements = new[] { new RequirementConfig(Bundle, 1) } });
            Visual.Tent(piece.PiecePrefab.transform, false);
            piece.Piece.m_groundOnly = true; piece.Piece.m_icon = LoadIcon("tent");
            PieceManager.Instance.AddPiece(piece);
            Terrain.Register();
            // Unsubscribing makes registration run only once, even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= Register;
        }
        /// <summary>
        /// Built inactive so every component is attached before activation, then switched on once
        /// registered.
        /// </summary>
        private static void AddNetworkPrefab(string name, bool exterior)
        {
            var prefab = new GameObject(name); prefab.SetActive(false);
            prefab.AddComponent<ZNetView>().m_persistent = true;
            if (exterior) { prefab.AddComponent<TentBody>();
                var structure = prefab.AddComponent<Piece>(); structure.m_name="Bribevo's Tent"; structure.m_canBeRemoved=true; }
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            prefab.SetActive(true);
        }

        /// <summary>
        /// Reads the embedded PNG fully, looping because Read may return fewer bytes than asked. A
        /// missing resource throws and aborts registration. The 2x2 texture is replaced by the
        /// loaded image size.
        /// </summary>
        private static Sprite LoadIcon(string name)
        {
            using (Stream input = typeof(Plugin).Assembly.GetManifestResourceStream("PocketTent.Assets." + name + ".png"))
            {
                if (input == null) throw new InvalidOperationException("Missing tent icon: " + name);
                byte[] bytes = new byte[input.Length]; int filled = 0;
                while (filled < bytes.Length) { int read = input.Read(bytes, filled, bytes.Length - filled); if (read == 0) break; filled += read; }
                Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                AssetUtils.LoadImage(texture, bytes); texture.name = "PocketTent_" + name; texture.wrapMode = TextureWrapMode.Clamp;
                return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), 100f);
            }
        }

        private void Update()
        {
            // A new instance means a new session: server index and client state are cleared before
            // handlers are bound to it, and nothing is registered while it is null.
            if (bound != ZRoutedRpc.instance)
            {
                bound = ZRoutedRpc.instance; Network.Reset(); Client.Clear(); Client.PendingCloth = null;
                if (bound != null) Network.Register(bound);
            }
            Client.Tick();
            InteriorClimate.Tick();
        }
        public static void Message(string text) { if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, text, 0, null); }

        [HarmonyPatch(typeof(Humanoid), "UseItem")]
        private static class UseBundle
        {
            /// <summary>
            /// Using the cloth never runs vanilla code; only the local player holding it gets the
            /// hint.
            /// </summary>
            private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item)
            {
                if (!item.m_dropPrefab || item.m_dropPrefab.name != Bundle) return true;
                if (__instance != Player.m_localPlayer) return false;
                if (!__instance.GetInventory().ContainsItem(item)) return false;
                Message("Use the hammer to place your tent."); return false;
            }
        }
        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class BlockNestedTent
        {
            /// <summary>
            /// Refuses the tent piece inside the room band with a false placement result; every
            /// other piece goes through.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                if (piece.gameObject.name != "PocketTentPlacement" || !Network.InRoomBand(__instance.transform.position)) return true;
                __instance.Message(MessageHud.MessageType.Center, "Can't be placed in a tent", 0, null);
                __result = false; return false;
            }
        }
        [HarmonyPatch(typeof(Player), "ConsumeResources")]
        private static class TentCost
        {
            /// <summary>
            /// Skips vanilla cost consumption only when the sole requirement is the cloth, so
            /// placing a tent does not take it here.
            /// </summary>
            private static bool Prefix(Piece.Requirement[] requirements)
            { return requirements.Length != 1 || !requirements[0].m_resItem || requirements[0].m_resItem.gameObject.name != Bundle; }
        }
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class RemoveTent
        {
            /// <summary>
            /// Finds the nearest tent along the camera ray: first a world hit within 50 units on
            /// the removal mask, then each TentBody's RemovalTarget tested only up to the best
            /// distance so far. With no tent hit, vanilla removal runs. Otherwise vanilla is
            /// skipped, and a pack request (action 3) is sent if the hit is within 8 units of the
            /// eyes and private-area access allows it.
            /// </summary>
            private static bool Prefix(Player __instance, ref bool __result)
            {
                GameCamera camera = GameCamera.instance; if (!camera) return true;
                int mask = (int)AccessTools.Field(typeof(Player), "m_removeRayMask").GetValue(__instance);
                Ray ray = new Ray(camera.transform.position, camera.transform.forward);
                bool worldHit = Physics.Raycast(ray, out RaycastHit worldInfo, 50f, mask);
                TentBody tent = worldHit ? worldInfo.collider.GetComponentInParent<TentBody>() : null;
                float best = worldHit ? worldInfo.distance : 50f;
                foreach (TentBody candidate in UnityEngine.Object.FindObjectsByType<TentBody>(FindObjectsSortMode.None)) {
                    if (candidate.RemovalTarget && candidate.RemovalTarget.Raycast(ray, out RaycastHit info, best)) { tent = candidate; worldInfo = info; best = info.distance; }
                }
                if (!tent) return true;
                __result = false;
                if (Vector3.Distance(worldInfo.point, __instance.GetEyePoint()) > 8f || !PrivateArea.CheckAccess(tent.transform.position, 0f, true, false)) return false;
                ZNetView view = tent.GetComponent<ZNetView>();
                if (view && view.IsValid()) Network.Send(3, view.GetZDO().GetString(Key));
                __result = true; return false;
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class HammerPlacement
        {
            /// <summary>
            /// Replaces vanilla placement for the tent piece, so nothing is built locally. The
            /// first cloth in the inventory is used and given a fresh id if it has none. It is then
            /// stored as Client.PendingCloth, and action 6 is sent with the ghost's position and
            /// rotation.
            /// </summary>
            private static bool Prefix(Player __instance, Piece piece, Vector3 pos, Quaternion rot)
            {
                if (piece.gameObject.name != "PocketTentPlacement") return true;
                if (__instance != Player.m_localPlayer) return false;
                if (Network.InRoomBand(__instance.transform.position)) { Message("Can't be placed in a tent"); return false; }
                if (Client.PlacementPending) { Message("Tent placement is already pending."); return false; }
                ItemDrop.ItemData cloth = null;
                foreach (ItemDrop.ItemData candidate in __instance.GetInventory().GetAllItems())
                    if (candidate.m_dropPrefab && candidate.m_dropPrefab.name == Bundle) { cloth = candidate; break; }
                if (cloth == null) { Message("Requires one Tent Cloth"); return false; }
                if (!cloth.m_customData.TryGetValue(Key, out string id)) {
                    id = Guid.NewGuid().ToString("N"); cloth.m_customData[Key] = id;
                }
                Client.PendingCloth = cloth; Network.Place(id, pos, rot); return false;
            }
        }
        /// <summary>
        /// Reports the area as an interior building whenever Client.InsideRoom is set.
        /// </summary>
        [HarmonyPatch(typeof(EnvMan), "CheckInteriorBuildingOverride")]
        private static class AllowTentFurniture
        { private static void Postfix(ref bool __result) { if (Client.InsideRoom) __result = true; } }
        [HarmonyPatch(typeof(WearNTear), "UpdateSupport")]
        private static class StableInterior
        {
            /// <summary>
            /// Pieces in the room band get their maximum support, written both locally and to their
            /// ZDO, and the vanilla support update is skipped.
            /// </summary>
            private static bool Prefix(WearNTear __instance)
            {
                if (!Network.InRoomBand(__instance.transform.position)) return true;
                float max = (float)AccessTools.Method(typeof(WearNTear), "GetMaxSupport").Invoke(__instance, null);
                AccessTools.Field(typeof(WearNTear), "m_support").SetValue(__instance, max);
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view && view.IsValid()) view.GetZDO().Set(ZDOVars.s_support, max);
                return false;
            }
        }
        /// <summary>
        /// While Client.Back holds a position, it replaces the saved logout point.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "SaveLogoutPoint")]
        private static class SafeLogout
        { private static void Postfix(PlayerProfile __instance) { if (Client.Back.HasValue) __instance.SetLogoutPoint(Client.Back.Value); } }
        /// <summary>
        /// Hands recovery to Client for the local player on every spawn.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        private static class Recover
        { private static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Client.Recover(__instance); } }
        /// <summary>
        /// Removes the event subscription and patches and clears client state when the plugin is
        /// destroyed.
        /// </summary>
        private void OnDestroy()
        { PrefabManager.OnVanillaPrefabsAvailable -= Register; harmony?.UnpatchAll(Id); Client.Clear(); }
    }
}
