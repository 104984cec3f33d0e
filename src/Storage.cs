using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CustomStorage
{
    // Every chest in the world, kept as the game creates and destroys them, so finding the ones near a point
    // doesn't mean scanning the scene.
    internal static class Storage
    {
        private static readonly HashSet<Container> All = new HashSet<Container>();

        [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
        private static class AwakePatch
        {
            private static void Postfix(Container __instance) => All.Add(__instance);
        }

        [HarmonyPatch(typeof(Container), nameof(Container.OnDestroyed))]
        private static class DestroyedPatch
        {
            private static void Postfix(Container __instance) => All.Remove(__instance);
        }

        private static List<Container> InRange(Vector3 center, float range)
        {
            // Unity objects destroyed without OnDestroyed compare equal to null; they are cleared
            // here before any position is read.
            All.RemoveWhere(c => c == null);

            var found = new List<Container>();
            float max = range * range;
            // With no game running the player id is 0, and the access check is made with that id.
            long pid = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0;

            foreach (var c in All)
                if ((c.transform.position - center).sqrMagnitude <= max && Usable(c, pid)) found.Add(c);

            // Nearest first, so the chest in the next room is used before the one across the base.
            found.Sort((a, b) => (a.transform.position - center).sqrMagnitude.CompareTo((b.transform.position - center).sqrMagnitude));
            return found;
        }

        // Not a tombstone, a wagon or a chest on a ship, not in use by someone else (the one you have open is
        // fine), and only if you have access to it and to the guarded area it stands in.
        private static bool Usable(Container c, long playerId)
        {
            if (c.m_nview == null || !c.m_nview.IsValid() || c.GetInventory() == null) return false;
            if (c.GetComponent<TombStone>() != null || c.m_wagon != null || c.GetComponentInParent<Ship>() != null) return false;

            bool open = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == c;
            // A chest counts as busy when it is in use here, or when another peer owns it and its
            // ZDO says it is in use; the chest this player has open is still allowed.
            if ((c.IsInUse() || (!c.m_nview.IsOwner() && c.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1)) && !open) return false;

            if (!c.CheckAccess(playerId)) return false;
            // The guard stone check only applies to chests that ask for it.
            if (c.m_checkGuardStone && !PrivateArea.CheckAccess(c.transform.position, 0f, false, false)) return false;

            return true;
        }

        internal static int Count(string itemName, Vector3 center, float range)
        {
            int n = 0;
            foreach (var c in InRange(center, range)) n += c.GetInventory().CountItems(itemName);
            return n;
        }

        // Take out up to amount of an item (any quality), nearest chests first. Returns how much it took.
        internal static int Remove(string itemName, int amount, Vector3 center, float range)
        {
            int took = 0;
            foreach (var c in InRange(center, range))
            {
                // Stops once the amount is met, so farther chests are left alone.
                if (took >= amount) break;

                var inv = c.GetInventory();
                int have = inv.CountItems(itemName);
                int n = Mathf.Min(have, amount - took);
                if (n <= 0) continue;

                // The chest's ZDO is only written by its owner, so ownership is taken first;
                // otherwise the removal would not stick across peers.
                c.m_nview.ClaimOwnership();       // take ownership before changing the chest
                inv.RemoveItem(itemName, n);
                took += n;
            }
            return took;
        }
    }
}
