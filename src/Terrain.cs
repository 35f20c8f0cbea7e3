/*
 * Registers a hidden prefab that, once instantiated at a point, levels a square 10 units across to
 * that point's height. It also checks beforehand that the ground in that square lies within 1.5 of
 * the target height. Register must run before Level, which looks the prefab up by name.
 */
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PocketTent
{
    public static class Terrain
    {
        private const string Name = "PocketTentLevel";
        // Half the side of the square: the tent reaches 3.85 from its centre and its entrance stands at 4.3.
        private const float Reach = 5f;
        private const float MaxStep = 1.5f;

        public static void Register()
        {
            // The prefab is built inactive so that TerrainOp's Awake, which levels and destroys
            // its object, never runs on the prefab itself. Once AddPrefab has parented it under
            // the inactive holder, it can be set active without waking.
            var prefab = new GameObject(Name); prefab.SetActive(false);
            TerrainOp op = prefab.AddComponent<TerrainOp>();
            op.m_settings.m_level = true; op.m_settings.m_levelRadius = Reach; op.m_settings.m_square = true;
            PrefabManager.Instance.AddPrefab(new CustomPrefab(prefab, false));
            prefab.SetActive(true);
        }
        public static void Level(Vector3 target) =>
            Object.Instantiate(PrefabManager.Instance.GetPrefab(Name), target, Quaternion.identity);
        public static bool CanLevel(Vector3 target)
        {
            // Samples an 11 by 11 grid at one-unit steps. If the ground at any sample is 34 and
            // the target height is 32, the difference of 2 exceeds 1.5 and the check fails.
            for (float x = -Reach; x <= Reach; x++)
                for (float z = -Reach; z <= Reach; z++)
                    if (Mathf.Abs(ZoneSystem.instance.GetGroundHeight(target + new Vector3(x, 0f, z)) - target.y) > MaxStep) return false;
            return true;
        }
    }
}
