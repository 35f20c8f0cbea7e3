using UnityEngine;

namespace PocketTent
{
    public static class Visual
    {
        private static readonly Color Canvas = new Color(0.6f, 0.42f, 0.24f), Dark = new Color(0.25f, 0.10f, 0.045f);

        /// <summary>
        /// The tent from cubes, inside TentBody.Box,
        /// its opening towards +z. Walls 2 high, and a roof rising from them to a ridge at 3.65.
        /// </summary>
        public static void Tent(Transform root, bool solid)
        {
            Material canvas = BundleModel.Make(Canvas), dark = BundleModel.Make(Dark);
            foreach (int side in new[] { -1, 1 })
            {
                // Each roof panel runs from the wall top at x 2.55, y 2 to the ridge: 3.04 long at 32.9 degrees.
                Cube(root, "Roof panel", new Vector3(side * 1.275f, 2.825f, 0.15f), new Vector3(3.04f, 0.1f, 7.4f), canvas, solid, side * -32.9f);
                Cube(root, "Side wall", new Vector3(side * 2.5f, 1f, 0.15f), new Vector3(0.1f, 2f, 7.4f), canvas, solid);
                Cube(root, "Front wall", new Vector3(side * 1.65f, 1f, 3.75f), new Vector3(1.7f, 2f, 0.1f), canvas, solid);
            }
            Cube(root, "Back wall", new Vector3(0f, 1f, -3.45f), new Vector3(5f, 2f, 0.1f), canvas, solid);
            Cube(root, "Back gable", new Vector3(0f, 2.4f, -3.45f), new Vector3(2.6f, 0.8f, 0.1f), canvas, solid);
            Cube(root, "Front gable", new Vector3(0f, 2.4f, 3.75f), new Vector3(2.6f, 0.8f, 0.1f), canvas, solid);
            Cube(root, "Opening", new Vector3(0f, 1f, 3.6f), new Vector3(1.6f, 2f, 0.05f), dark, solid);
        }

        /// <summary>
        /// The room whose inside is x ±8.2, z ±10.2 and 7.5 high from the floor at origin.y: floor, walls and roof
        /// just outside that, and the exit in the wall behind the landing point (origin + (0, 0.3, -7)).
        /// </summary>
        public static GameObject Room(Vector3 origin)
        {
            GameObject room = new GameObject("Tent room"); room.transform.position = origin;
            Transform t = room.transform;
            Material wall = BundleModel.Make(Canvas), floor = BundleModel.Make(new Color(0.36f, 0.25f, 0.14f));
            Cube(t, "Floor", new Vector3(0f, -0.1f, 0f), new Vector3(16.8f, 0.2f, 20.8f), floor, true);
            Cube(t, "Roof", new Vector3(0f, 7.6f, 0f), new Vector3(16.8f, 0.2f, 20.8f), wall, true);
            foreach (int side in new[] { -1, 1 })
            {
                Cube(t, "Side wall", new Vector3(side * 8.3f, 3.75f, 0f), new Vector3(0.2f, 7.5f, 20.8f), wall, true);
                Cube(t, "End wall", new Vector3(0f, 3.75f, side * 10.3f), new Vector3(16.8f, 7.5f, 0.2f), wall, true);
            }
            Cube(t, "Exit", new Vector3(0f, 1.1f, -10.15f), new Vector3(1.6f, 2.2f, 0.1f), BundleModel.Make(Dark), true)
                .gameObject.AddComponent<Exit>();
            return room;
        }

        private sealed class Exit : MonoBehaviour, Interactable
        {
            public bool Interact(Humanoid user, bool hold, bool alt) { Network.Send(2, Client.Id); return true; }
            public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        }

        private static Transform Cube(Transform root, string name, Vector3 centre, Vector3 size, Material material, bool solid, float tilt = 0f)
        {
            GameObject cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            cube.name = name; cube.transform.SetParent(root, false);
            cube.transform.localPosition = centre; cube.transform.localRotation = Quaternion.Euler(0f, 0f, tilt); cube.transform.localScale = size;
            // The ghost keeps no collider, as BundleModel.Rod does.
            if (!solid) UnityEngine.Object.DestroyImmediate(cube.GetComponent<Collider>());
            cube.GetComponent<Renderer>().sharedMaterial = material;
            return cube.transform;
        }
    }
}
