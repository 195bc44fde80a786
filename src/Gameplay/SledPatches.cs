using HarmonyLib;
using UnityEngine;

namespace Sledding.Gameplay
{
    /// <summary>Small fixes that do not fit on the sled itself.</summary>
    internal static class SledPatches
    {
        private static Sled SledOf(Component c)
        {
            // The parent lookup also finds a sled from a container on one of its child objects.
            return c != null ? c.GetComponentInParent<Sled>() : null;
        }

        // One user at a time: the owner refuses container requests from others while the sled
        // is in use by someone else.
        private static bool Allow(Container c, long uid, ZNetView nview, string response)
        {
            Sled sled = SledOf(c);
            // Only the owner decides. Non-sled containers, the owner's own requests and requests
            // while nobody else uses the sled go to the vanilla handler.
            if (sled == null || nview == null || !nview.IsValid() || !nview.IsOwner()
                || uid == ZDOMan.GetSessionID() || !sled.InUseByOther(uid))
            {
                return true;
            }
            // The requester gets a refusal through the matching response RPC, and the vanilla
            // handler is skipped.
            nview.InvokeRPC(uid, response, false);
            return false;
        }

        // Riders are snapped to their seats before the camera is placed.
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class SnapRidersBeforeCamera
        {
            private static void Prefix()
            {
                // The seat position is settled for this frame before the camera reads it.
                Sled.SnapRiders();
            }
        }

        // While riding a sled the camera uses a head offset that is held steady after mounting.
        [HarmonyPatch(typeof(GameCamera), "GetCameraBaseOffset")]
        private static class SteadyCameraOnSled
        {
            private static Transform s_seat;
            private static Vector3 s_head;
            private static float s_since;

            private static bool Prefix(Player player, ref Vector3 __result)
            {
                Transform seat = player != null && player == Player.m_localPlayer
                    && player.IsAttached() && !player.InBed()
                    ? player.GetAttachPoint() : null;
                if (seat == null || Sled.LocalRidden() == null)
                {
                    // Clearing the seat makes a later mount, even on the same seat, restart the
                    // one-second follow window.
                    s_seat = null;
                    return true; // not on a sled: vanilla offset
                }

                // The head is taken in player-local space so the held offset turns with the
                // player.
                Vector3 head = player.transform.InverseTransformPoint(player.GetHeadPoint());
                if (seat != s_seat)
                {
                    s_seat = seat;
                    s_since = Time.time;
                }
                // follow the head for the first second after mounting, then hold it
                if (Time.time - s_since < 1f)
                {
                    s_head = head;
                }
                // 0.3 is added upward on top of the held head offset.
                __result = player.transform.TransformVector(s_head) + Vector3.up * 0.3f;
                // Returning false skips the vanilla offset entirely.
                return false;
            }
        }

        // The sled's routed RPCs are registered once ZRoutedRpc.instance exists.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class RegisterRoutedRpcs
        {
            private static void Postfix()
            {
                // If the instance is null here, these RPCs stay unregistered for that session.
                ZRoutedRpc.instance?.Register<long, Vector3, float>(Sled.EjectRpc, Sled.RPC_Eject);
                ZRoutedRpc.instance?.Register<long>(Sled.UnseatRpc, Sled.RPC_Unseat);
            }
        }

        /// <summary>
        /// Fall damage to the local player shortly after being thrown off a sled is capped so that
        /// at least 1 health remains.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class NoDeathByFallAfterThrow
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                // ProtectedUntil is compared against Time.time. Once it has passed, fall damage is
                // left untouched.
                if (hit == null || hit.m_hitType != HitData.HitType.Fall || Time.time > Sled.ProtectedUntil)
                {
                    return;
                }
                // only for the local player
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                // The cap keeps 1 health. At 30 health the fall deals at most 29. At 0.5 health
                // the cap is 0, not negative.
                float max = Mathf.Max(0f, __instance.GetHealth() - 1f);
                // The damage is only lowered, never raised.
                if (hit.m_damage.m_damage > max)
                {
                    hit.m_damage.m_damage = max;
                }
            }
        }

        /// <summary>
        /// When a sled hull is destroyed, its colliders are disabled first so the drops are not
        /// caught by the hull.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) })]
        private static class DropsClearOfTheHull
        {
            private static void Prefix(WearNTear __instance)
            {
                if (__instance == null || __instance.GetComponent<Sled>() == null)
                {
                    return;
                }
                // This runs before the vanilla Destroy, so the colliders are already off when the
                // drops spawn.
                foreach (Collider col in __instance.GetComponentsInChildren<Collider>())
                {
                    col.enabled = false;
                }
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
        private static class NoOpenWhileInUse
        {
            private static bool Prefix(Container __instance, long uid, ZNetView ___m_nview)
            {
                return Allow(__instance, uid, ___m_nview, "RPC_OpenResponse");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
        private static class NoStackWhileInUse
        {
            private static bool Prefix(Container __instance, long uid, ZNetView ___m_nview)
            {
                return Allow(__instance, uid, ___m_nview, "RPC_StackResponse");
            }
        }

        [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
        private static class NoTakeAllWhileInUse
        {
            private static bool Prefix(Container __instance, long uid, ZNetView ___m_nview)
            {
                return Allow(__instance, uid, ___m_nview, "RPC_TakeAllResponse");
            }
        }

        // The chest hover text is hidden while the local player rides the sled.
        [HarmonyPatch(typeof(Container), "GetHoverText")]
        private static class NoCargoTextWhileRiding
        {
            private static void Postfix(Container __instance, ref string __result)
            {
                Sled sled = SledOf(__instance);
                if (sled != null && sled.IsLocalRider())
                {
                    __result = "";
                }
            }
        }

        // A sled with a rider or being pulled cannot be removed.
        [HarmonyPatch(typeof(Piece), "CanBeRemoved")]
        private static class NoRemoveWhileInUse
        {
            private static void Postfix(Piece __instance, ref bool __result)
            {
                // A vanilla refusal stands. This only turns true into false.
                if (!__result)
                {
                    return;
                }
                Sled sled = __instance.GetComponent<Sled>();
                if (sled != null && (sled.HasRider || sled.IsPulled))
                {
                    __result = false;
                }
            }
        }

        /// <summary>
        /// A sled that breaks drops half of its requirements. The requirements are halved only
        /// while the original method runs for the breaking hull and restored afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Piece), "DropResources")]
        private static class HalfOnBreak
        {
            private static void Prefix(Piece __instance, out Piece.Requirement[] __state)
            {
                // A null state tells Postfix to leave the resources as they are.
                __state = null;
                if (Sled.BreakingNow == null
                    || __instance.gameObject != Sled.BreakingNow.gameObject
                    || __instance.m_resources == null)
                {
                    return;
                }
                __state = __instance.m_resources;
                // The halved list uses new Requirement objects, so the originals in __state stay
                // unchanged and can be put back. For example, 5 becomes 2 and 1 becomes 0.
                var halved = new Piece.Requirement[__state.Length];
                for (int i = 0; i < halved.Length; i++)
                {
                    Piece.Requirement r = __state[i];
                    halved[i] = new Piece.Requirement
                    {
                        m_resItem = r.m_resItem,
                        m_amount = r.m_amount / 2, // int division truncates: an odd amount loses one unit
                        m_recover = r.m_recover,
                        m_amountPerLevel = r.m_amountPerLevel
                    };
                }
                __instance.m_resources = halved;
            }

            private static void Postfix(Piece __instance, Piece.Requirement[] __state)
            {
                if (__state != null)
                {
                    // The full requirements are restored after the original method has dropped the
                    // halved amounts.
                    __instance.m_resources = __state;
                }
            }
        }
    }
}
