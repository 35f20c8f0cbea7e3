using UnityEngine;

namespace PocketTent
{
    /// <summary>The pitched tent: its solid shape, the box that hammer removal aims at, and the opening's interaction.</summary>
    public sealed class TentBody : MonoBehaviour, Interactable
    {
        // The tent's box, shared by hammer removal and the server's pack check.
        public static readonly Bounds Box = new Bounds(new Vector3(0f, 1.85f, 0.15f), new Vector3(5.2f, 3.8f, 7.4f));
        public BoxCollider RemovalTarget;

        private void Awake()
        {
            Visual.Tent(transform, true);
            RemovalTarget = gameObject.AddComponent<BoxCollider>(); RemovalTarget.isTrigger = true;
            RemovalTarget.center = Box.center; RemovalTarget.size = Box.size;
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            ZNetView view = GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            Network.Send(1, view.GetZDO().GetString(Plugin.Key)); return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
