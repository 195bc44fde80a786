using HarmonyLib;
using Sledding.Core;
using Sledding.Track.Kit;

namespace Sledding.Track
{
    /// <summary>
    /// Placing a run with the hammer. A run that lands close to a free joint of a run already built is
    /// turned and moved so that the two meet, same gauge on both sides. Pads and some props are set onto
    /// the run under them, walls onto the curve beside them, and a lone run on steep ground is turned
    /// down the fall line.
    /// </summary>
    public static class TrackPlacement
    {
        public const float JoinReach = 2.5f;

        /// <summary>Ground flatter than this, in degrees, leaves a lone run as the hammer put it.</summary>
        public const float MinSlope = 4f;
        private static int s_terrainMask;

        // A joint closer than this is taken to be the grab point already joined.
        private const float Joined = 0.3f;

        private static int s_runMask;

        [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
        private static class AlignGhost
        {
            /// <summary>Where the player is aiming: the placement marker, if it is shown.</summary>
            private static UnityEngine.Vector3? Aim(Player p)
            {
                if (p.m_placementMarkerInstance == null || !p.m_placementMarkerInstance.activeSelf) return null;
                return p.m_placementMarkerInstance.transform.position;
            }

            /// <summary>The hammer's own turn, in degrees.</summary>
            private static float HammerYaw(Player p)
            {
                // Steps times degrees per step. For example, 3 steps of 22.5° gives 67.5°.
                return p.m_placeRotation * p.m_placeRotationDegrees;
            }

            /// <summary>Takes over the turn the kit asked for, once, and clears the request.</summary>
            private static void TurnHammer(Player p)
            {
                // The request is cleared even when empty, so a turn is applied at most once.
                if (KitPlacement.TurnTo.HasValue) p.m_placeRotation = KitPlacement.TurnTo.Value;
                KitPlacement.TurnTo = null;
            }

            /// <summary>
            /// After the vanilla ghost update, hands kit blocks, kit gates, kit pieces, curve walls,
            /// pads and runs to their own alignment, and marks the ghost invalid where that fails.
            /// </summary>
            private static void Postfix(Player __instance)
            {
                UnityEngine.GameObject ghost = __instance.m_placementGhost;
                if (ghost == null || !ghost.activeSelf) return;

                // The first component found decides the alignment; each branch returns, so later
                // ones never also move the ghost.
                KitBlock block = ghost.GetComponent<KitBlock>();
                if (block != null)
                {
                    Track.Kit.KitBlock.Align(ghost.transform, block, Aim(__instance), HammerYaw(__instance));
                    TurnHammer(__instance);
                    return;
                }

                KitGate gate = ghost.GetComponent<KitGate>();
                if (gate != null)
                {
                    // A gate that finds nothing to stand on shows refused.
                    if (!Track.Kit.KitGate.Align(ghost.transform, gate))
                    {
                        __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                        __instance.SetPlacementGhostValid(false);
                    }
                    return;
                }

                KitPiece kit = ghost.GetComponent<KitPiece>();
                if (kit != null)
                {
                    // On a gamepad outside classic controls the alt-place toggle is used.
                    // Otherwise it is AltPlace, or JoyAltPlace without JoyRotate.
                    bool manual = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                        ? __instance.m_altPlace
                        : ZInput.GetButton("AltPlace") || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
                    if (!Track.Kit.KitPlacement.Align(ghost.transform, kit, manual, Aim(__instance), HammerYaw(__instance)))
                    {
                        __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                        __instance.SetPlacementGhostValid(false);
                    }
                    // The kit's turn is taken over even when alignment failed.
                    TurnHammer(__instance);
                    return;
                }

                SledTrack t = ghost.GetComponent<SledTrack>();
                CurveWall wall = ghost.GetComponent<CurveWall>();
                if (wall != null)
                {
                    // The wall hugs a curve, so it can't go anywhere else: with nothing to hug, the
                    // ghost shows refused rather than floating where it happened to land.
                    if (!AlignWall(ghost.transform, wall))
                    {
                        __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                        __instance.SetPlacementGhostValid(false);
                    }
                    return;
                }

                SledProp prop = ghost.GetComponent<SledProp>();
                // Pads, open runs that throw sleds off, and wall props are set onto a run. Other
                // runs snap to joints.
                bool onRun = ghost.GetComponent<SledPad>() != null
                    || (t != null && t.Spec != null && t.Spec.ThrowsOff && t.Spec.Open)
                    || (prop != null && prop.m_kind == SledProp.Kind.Wall);
                // Ghosts of no kind handled here are left to vanilla placement.
                if (!onRun && t == null)
                    return;
                // Holding AltPlace leaves the piece where the hammer put it.
                bool grid = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                    ? __instance.m_altPlace
                    : ZInput.GetButton("AltPlace")
                        || (ZInput.GetButton("JoyAltPlace") && !ZInput.GetButton("JoyRotate"));
                if (grid) return;
                if (onRun)
                    AlignPad(ghost.transform);
                else Align(ghost.transform);
            }
        }

        public static bool Align(UnityEngine.Transform ghost)
        {
            SledTrack piece = ghost.GetComponent<SledTrack>();
            // A run without joints can neither join nor be turned.
            if (piece != null && piece.JointCount == 0) return false;
            UnityEngine.Vector3 at = ghost.position;

            float bestCost = float.MaxValue;
            UnityEngine.Pose best = default;
            // Without a SledTrack nothing is searched, and the terrain fallback below decides.
            foreach (SledTrack other in piece != null ? SledTrack.Built : new System.Collections.Generic.List<SledTrack>())
            {
                if (other == null || other == piece) continue;
                // Runs whose origin is more than 80 m away (80² = 6400) are skipped.
                if ((other.transform.position - at).sqrMagnitude > 6400f) continue;

                for (int j = 0; j < other.JointCount; j++)
                {
                    UnityEngine.Pose free = other.Joint(j);
                    float reach = UnityEngine.Vector3.Distance(free.position, at);
                    // Only joints within JoinReach of the ghost are candidates.
                    if (reach > JoinReach) continue;
                    // A grab point another run already joins is not free.
                    if (Taken(other, j, free.position, piece)) continue;

                    for (int i = 0; i < piece.JointCount; i++)
                    {
                        // An end only joins the other kind of end, and only at the same gauge.
                        if (piece.m_jointEnd[i] == other.m_jointEnd[j]) continue;
                        if (piece.m_jointGauge[i] != other.m_jointGauge[j]) continue;

                        // This turn gives the piece's joint i the free joint's rotation.
                        UnityEngine.Quaternion yaw = free.rotation
                            * UnityEngine.Quaternion.Inverse(UnityEngine.Quaternion.Euler(0f, piece.m_jointYaw[i], 0f));
                        // Places the origin so that joint i sits exactly on the free joint.
                        UnityEngine.Vector3 origin = free.position - yaw * piece.m_jointPos[i];
                        // The nearest joint wins, weighed with how close the piece's middle comes to the aim.
                        float cost = reach + 0.5f * UnityEngine.Vector3.Distance(origin + yaw * piece.m_mid, at);
                        // On a tie, the first candidate found is kept.
                        if (cost >= bestCost) continue;
                        bestCost = cost;
                        best = new UnityEngine.Pose(origin, yaw);
                    }
                }
            }

            if (bestCost < float.MaxValue)
            {
                ghost.SetPositionAndRotation(best.position, best.rotation);
                return true;
            }

            // An outlet or inlet that joins nothing is left as it is.
            if (piece != null && piece.Spec != null
                && (piece.Spec.Kind == TrackKind.Outlet || piece.Spec.Kind == TrackKind.Inlet))
                return false;

            // Otherwise, on terrain steep enough to roll, the piece is turned down the fall line.
            if (ZoneSystem.instance == null) return false;
            if (s_terrainMask == 0) s_terrainMask = UnityEngine.LayerMask.GetMask("terrain");
            // Terrain must lie within 2 m above or below the ghost; over a built floor or water
            // nothing turns.
            if (!UnityEngine.Physics.Raycast(ghost.position + UnityEngine.Vector3.up * 2f,
                    UnityEngine.Vector3.down, 4f, s_terrainMask))
                return false;
            UnityEngine.Vector3 p = ghost.position;
            // Central differences over 4 m. For example, ground 1 m higher at +x gives grad.x =
            // -0.25, a slope of about 14° facing -x, downhill.
            float ex = ZoneSystem.instance.GetGroundHeight(p + UnityEngine.Vector3.right * 2f) - ZoneSystem.instance.GetGroundHeight(p - UnityEngine.Vector3.right * 2f);
            float ez = ZoneSystem.instance.GetGroundHeight(p + UnityEngine.Vector3.forward * 2f) - ZoneSystem.instance.GetGroundHeight(p - UnityEngine.Vector3.forward * 2f);
            UnityEngine.Vector3 grad = new UnityEngine.Vector3(-ex, 0f, -ez) / 4f;
            // 4° is a rise of about 0.28 m across the 4 m span.
            if (UnityEngine.Mathf.Atan(grad.magnitude) * UnityEngine.Mathf.Rad2Deg < MinSlope) return false;
            // This replaces the hammer's turn completely.
            ghost.rotation = UnityEngine.Quaternion.LookRotation(grad.normalized, UnityEngine.Vector3.up);
            return true;
        }

        /// <summary>
        /// Sets a wall on the run within 6 m and fits it to that run's side; false with no run there.
        /// </summary>
        public static bool AlignWall(UnityEngine.Transform ghost, CurveWall wall)
        {
            SledTrack track = CurveWall.RunAt(ghost.position, 6f, out int side);
            if (track == null) return false;
            // The wall takes the run's pose first; Fit then shapes it to the chosen side.
            ghost.SetPositionAndRotation(track.transform.position, track.transform.rotation);
            wall.Fit(track, side);
            return true;
        }

        public static bool AlignPad(UnityEngine.Transform ghost)
        {
            if (s_runMask == 0) s_runMask = UnityEngine.LayerMask.GetMask("piece");
            // The closest run under the ghost, other than the ghost itself.
            UnityEngine.RaycastHit best = default;
            SledTrack track = null;
            // Hits from 1.5 m above to 1.5 m below the ghost count; triggers are ignored.
            foreach (UnityEngine.RaycastHit h in UnityEngine.Physics.RaycastAll(
                ghost.position + UnityEngine.Vector3.up * 1.5f, UnityEngine.Vector3.down, 3f, s_runMask,
                UnityEngine.QueryTriggerInteraction.Ignore))
            {
                SledTrack run = SledTrack.Of(h.collider);
                // The ghost's own collider is skipped so a run being placed does not land on
                // itself.
                if (run == null || run.transform == ghost) continue;
                // The first hit is always taken, then only nearer ones.
                if (track != null && h.distance >= best.distance) continue;
                track = run;
                best = h;
            }
            SledTrack.Sample[] samples = track != null ? track.Samples : null;
            // Fewer than two samples give no direction to follow.
            if (samples == null || samples.Length < 2) return false;

            // The sample nearest the hit, in the run's own space.
            UnityEngine.Vector3 around = track.transform.InverseTransformPoint(best.point);
            int si = 0;
            for (int i = 1; i < samples.Length; i++)
                if ((samples[i].P - around).sqrMagnitude < (samples[si].P - around).sqrMagnitude) si = i;
            SledTrack.Sample s = samples[si];
            UnityEngine.Vector3 normal = track.transform.TransformDirection(s.N);
            UnityEngine.Vector3 facing = track.transform.TransformDirection(
                UnityEngine.Vector3.Cross(s.R, s.N).normalized);
            // Flipped into the half the ghost already faces, so the hammer's turn picks the
            // direction along the run.
            if (UnityEngine.Vector3.Dot(facing, ghost.forward) < 0f) facing = -facing;

            SledTrack self = ghost.GetComponent<SledTrack>();
            SledPad pad = ghost.GetComponent<SledPad>();
            // Length along the run: the spec's run for a run, the pad's own length, 0 for a prop,
            // or 2.4 otherwise.
            float along = self != null && self.Spec != null ? self.Spec.Run
                : pad != null ? SledPad.Length(pad.m_kind)
                : ghost.GetComponent<SledProp>() != null ? 0f : 2.4f;
            // The origin goes back half that length along the run. For example, 2.4 m puts it 1.2
            // m behind the hit.
            ghost.SetPositionAndRotation(best.point - facing * (along * 0.5f),
                UnityEngine.Quaternion.LookRotation(facing, normal));
            // The pad conforms only to a kit that is a floor; Unity's equality makes a destroyed
            // kit count as none.
            if (pad != null) Track.Kit.KitConform.Apply(ghost.gameObject,
                track.m_kit != null && track.m_kit.IsFloor ? track.m_kit : null);
            return true;
        }

        /// <summary>Another run's end already wired to this grab point, so the new one must not take it too.</summary>
        private static bool Taken(SledTrack t, int j, UnityEngine.Vector3 at, SledTrack moving)
        {
            foreach (SledTrack other in SledTrack.Built)
            {
                if (other == null || other == t || other == moving) continue;
                // Only runs within 60 m (60² = 3600) are checked.
                if ((other.transform.position - at).sqrMagnitude > 3600f) continue;
                for (int k = 0; k < other.JointCount; k++)
                    if (other.m_jointEnd[k] != t.m_jointEnd[j] && UnityEngine.Vector3.Distance(other.Joint(k).position, at) < Joined)
                        return true;
            }
            return false;
        }

    }
}
