using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Sledding.Core;
using UnityEngine;

namespace Sledding.Track.Kit;

/// <summary>Keys for the kit palette while you're building: cycling the palette, and extending track you've already laid.</summary>
internal static class KitTools
{
    // Whether a kit piece was selected last frame.
    private static bool s_wasKit;

    /// <summary>Shows the kit keys once, when a kit piece is first selected.</summary>
    private static void Hint(Player p)
    {
        GameObject prefab = p.m_buildPieces != null ? p.m_buildPieces.GetSelectedPrefab() : null;
        bool kit = prefab != null && (prefab.GetComponent<KitPiece>() != null || prefab.GetComponent<KitGate>() != null
            || prefab.GetComponent<KitBlock>() != null);
        // Shown when a kit piece follows a non-kit selection. Hint only runs in build mode, so
        // s_wasKit keeps its value while out of it.
        if (kit && !s_wasKit)
        {
            p.Message(MessageHud.MessageType.TopLeft, Lang.T("sledkit_keys",
                Cfg.KitCycleKey.Value.ToString(), Cfg.KitExtendKey.Value.ToString()));
        }
        s_wasKit = kit;
    }

    /// <summary>
    /// Steps the selected build piece around the current category, wrapping at both
    /// ends. The grid is 15 wide (<see cref="PieceTable"/>).
    /// </summary>
    internal static void Cycle(Player p, int step)
    {
        PieceTable table = p.m_buildPieces;
        if (table == null)
        {
            return;
        }
        List<Piece> pieces = table.GetPiecesInSelectedCategory();
        // With fewer than two pieces there is nowhere to step.
        if (pieces == null || pieces.Count < 2)
        {
            return;
        }
        Vector2Int at = table.GetSelectedIndex();
        // Row and column flattened on a 15-wide grid.
        int flat = at.y * 15 + at.x;
        // The double modulo keeps a backward step positive: flat 0, step -1, 7 pieces gives 6.
        flat = ((flat + step) % pieces.Count + pieces.Count) % pieces.Count;
        // Back to column and row: 17 becomes (2, 1).
        p.SetSelectedPiece(new Vector2Int(flat % 15, flat / 15));
        Piece piece = table.GetSelectedPiece();
        if (piece != null)
        {
            p.Message(MessageHud.MessageType.TopLeft, piece.m_name);
        }
    }

    private static void Extend(Player p) => Extend(p, Aim(p));

    /// <summary>
    /// Continues the straight slice of track nearest the aim past its open end. Every floor of
    /// the slice, and every side piece standing on them, is placed again beyond that end, with
    /// the selected floor shape when a straight floor is in hand.
    /// <para>
    /// <paramref name="force"/> is the shape to build rather than the one in hand. Returns the
    /// number of pieces placed.
    /// </para>
    /// </summary>
    internal static int Extend(Player p, Vector3 aim, KitShape force = null)
    {
        KitPiece best = null;
        bool atEnd = true;
        // Only an open end within 8 m of the aim counts.
        float bestD = 8f;
        foreach (KitPiece k in KitPiece.Built)
        {
            // Tapered floors can't be extended.
            if (k == null || !k.IsFloor || k.m_taperL != 0f || k.m_taperR != 0f)
            {
                continue;
            }
            foreach (bool end in new[] { true, false })
            {
                // Centre across the floor, measured halfway along; the end (1) or the start (0) is
                // then tested.
                float u = k.EdgeU(-1, 0.5f) + k.m_width * 0.5f;
                float d = Vector3.Distance(aim, k.World(end ? 1f : 0f, u, 0f));
                if (d < bestD && Open(k, end))
                {
                    bestD = d;
                    best = k;
                    atEnd = end;
                }
            }
        }
        if (best == null)
        {
            p.Message(MessageHud.MessageType.Center, "$sledkit_extend_none");
            return 0;
        }
        // Everything on the same path; floors must be untapered, sides are kept only if their host
        // floor is in the slice.
        List<KitPiece> slice = KitPiece.Built.Where(k => k != null && best.SamePath(k) && (!k.IsFloor || (k.m_taperL == 0f && k.m_taperR == 0f))).ToList();
        // Floors go down first, then the sides on them, level by level.
        slice = slice.Where(k => k.IsFloor || (k.Host() != null && slice.Contains(k.Host())))
            .OrderBy(k => k.IsFloor ? 0 : 1 + k.Level).ToList();
        KitShape def = best.Shape;
        GameObject prefab = p.m_buildPieces != null ? p.m_buildPieces.GetSelectedPrefab() : null;
        KitPiece pick = prefab != null ? prefab.GetComponent<KitPiece>() : null;
        // The shape in hand is used only if it is an untapered floor; force overrides both.
        if (pick != null && pick.IsFloor && pick.m_taperL == 0f && pick.m_taperR == 0f)
        {
            def = KitShape.Find(pick.m_shape) ?? def;
        }
        if (force != null)
        {
            def = force;
        }
        // The run goes on from the end that was picked; from the start it is built facing backwards.
        Vector3 at;
        Quaternion rot;
        float a0;
        if (atEnd)
        {
            best.EndPose(out at, out rot, out a0);
        }
        else
        {
            at = best.transform.position;
            rot = best.transform.rotation * Quaternion.Euler(0f, 180f, 0f);
            // Mirrors the start as AlignFloor's joint 1 does.
            a0 = -best.A0;
        }
        // With no-cost on, nothing is checked or taken.
        bool free = p.NoCostCheat();
        // Everything is priced up front, so a run is never left half built.
        Dictionary<string, int> need = new();
        foreach (KitPiece old in slice)
        {
            GameObject oldPrefab = Prefab(old);
            Piece piece = oldPrefab != null ? oldPrefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                continue;
            }
            foreach (Piece.Requirement r in piece.m_resources)
            {
                if (r.m_resItem != null)
                {
                    // Totals are summed per item name across every piece, so shared materials are
                    // counted together.
                    need[r.m_resItem.m_itemData.m_shared.m_name] = need.TryGetValue(r.m_resItem.m_itemData.m_shared.m_name, out int n) ? n + r.m_amount : r.m_amount;
                }
            }
        }
        if (!free)
        {
            foreach (KeyValuePair<string, int> r in need)
            {
                // The first shortfall is reported and nothing has been taken yet.
                if (p.GetInventory().CountItems(r.Key) < r.Value)
                {
                    p.Message(MessageHud.MessageType.Center, Lang.T("sledkit_extend_cost", r.Value, Localization.instance.Localize(r.Key)));
                    return 0;
                }
            }

        }
        int placed = 0;
        foreach (KitPiece old in slice)
        {
            GameObject oldPrefab = Prefab(old);
            Piece piece = oldPrefab != null ? oldPrefab.GetComponent<Piece>() : null;
            if (piece == null)
            {
                continue;
            }
            // Mirroring flips a floor's span [U0, U0+w] to [-U0-w, -U0]: U0 -1, w 2 stays -1,
            // still centred. Sides just negate U0.
            float au = atEnd ? old.U0 : -old.U0 - (old.IsFloor ? old.m_width : 0f);
            int side = atEnd ? old.Side : -old.Side;
            float du = atEnd ? old.Du : -old.Du;
            // Every piece is placed at the same at and rot; its own offset across, side, level and
            // Du ride in the pending pose, rewritten before each placement.
            KitPiece.s_pending = new KitPiece.Pending
            {
                Pos = at, Shape = def.Id, A0 = a0, U0 = au, Side = side,
                Level = old.Level, Du = du, At = Time.time,
            };
            if (!free)
            {
                p.ConsumeResources(piece.m_resources, 0, -1, 1);
            }
            p.PlacePiece(piece, at, rot, placed == 0, false);
            placed++;
        }
        p.Message(MessageHud.MessageType.TopLeft, Lang.T("sledkit_extended", placed));
        return placed;
    }

    /// <summary>
    /// Whether nothing already joins this end: no floor ends on it, and none starts just past it.
    /// </summary>
    private static bool Open(KitPiece t, bool end)
    {
        float mid = t.EdgeU(-1, 0.5f) + t.m_width * 0.5f;
        Vector3 spot = t.World(end ? 1f : 0f, mid, 0f);
        // 8% past the end (or before the start) is where a following floor would begin.
        Vector3 seat = t.World(end ? 1.08f : -0.08f, mid, 0f);
        foreach (KitPiece o in KitPiece.Built)
        {
            if (o == null || o == t || !o.IsFloor)
            {
                continue;
            }
            foreach (float s in new[] { 0f, 1f })
            {
                float ou = o.EdgeU(-1, s) + o.WidthAt(s) * 0.5f;
                // Another floor ending or starting within 0.5 m of this end's centre closes it.
                if ((o.World(s, ou, 0f) - spot).sqrMagnitude < 0.25f)
                {
                    return false;
                }
            }
            // So does one whose point 5% in lies within about 0.71 m (√0.5) of the seat.
            if ((o.World(0.05f, o.EdgeU(-1, 0.05f) + o.WidthAt(0.05f) * 0.5f, 0f) - seat).sqrMagnitude < 0.5f)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Null when there is no ZNetScene; those pieces are skipped both when pricing and when
    /// placing.
    /// </summary>
    private static GameObject Prefab(KitPiece k) =>
        ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(k.gameObject)) : null;

    private static Vector3 Aim(Player p)
    {
        Camera cam = Utils.GetMainCamera();
        // Up to 50 m on these layers, ignoring triggers; with no hit, 4 m ahead of the player.
        if (cam != null && Physics.Raycast(cam.transform.position, cam.transform.forward,
                out RaycastHit hit, 50f, LayerMask.GetMask("piece", "terrain", "Default", "static_solid"),
                QueryTriggerInteraction.Ignore))
        {
            return hit.point;
        }
        return p.transform.position + p.transform.forward * 4f;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Keys
    {
        private static void Postfix(Player __instance)
        {
            // Runs for every Player, but only the local one takes keys.
            if (__instance != Player.m_localPlayer)
            {
                return;
            }
            // Only in build mode, and not while typing or in a menu.
            if (!__instance.InPlaceMode() || (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible()
                || TextInput.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible()
                || Hud.IsPieceSelectionVisible())
            {
                return;
            }

            KitTools.Hint(__instance);
            if (Input.GetKeyDown(Cfg.KitCycleKey.Value))
            {
                // Shift steps backwards.
                KitTools.Cycle(__instance, Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift) ? -1 : 1);
            }
            if (Input.GetKeyDown(Cfg.KitExtendKey.Value))
            {
                KitTools.Extend(__instance);
            }
        }
    }
}
