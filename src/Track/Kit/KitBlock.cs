using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Sledding.Core;
using Sledding.Visual;
using UnityEngine;

namespace Sledding.Track.Kit
{
    /// <summary>The start block: N lanes side by side as one block, built as two plates long, with
    /// banks, dividers and a start gate. When built it becomes real straight plates (so each part is
    /// editable, extendable and demolishable like any other piece).</summary>
    public class KitBlock : MonoBehaviour, IPlaced
    {
        public int m_lanes = 3;
        // four prefabs, one per lane count (the ghost and table label differ)
        public static readonly string[] Prefabs =
            { "sledkit_startblock_1", "sledkit_startblock_2", "sledkit_startblock_3", "sledkit_startblock_4" };

        /// <summary>One straight plate (the matching kit wall) at a world point, then marked as kit.</summary>
        private static void Build(string name, Vector3 pos, Quaternion rot,
            string shape, float a0, float u0, int side, int level, float du)
        {
            var prefab = ZNetScene.instance.GetPrefab(name);
            if (prefab == null) { return; }
            // This is filled in before PlacePiece, so it already holds this plate's shape, offsets
            // and time when the piece is placed.
            KitPiece.s_pending = new KitPiece.Pending
            {
                Pos = pos, Shape = shape, A0 = a0, U0 = u0,
                Side = side, Level = level, Du = du, At = Time.time
            };
            var player = Player.m_localPlayer;
            var piece = prefab.GetComponent<Piece>();
            if (player != null && piece != null) { player.PlacePiece(piece, pos, rot, false, false); }
        }

        // act once; shortly after, once the ghost is gone
        public void OnPlaced() { m_a0 = s_ghostA0; Invoke("BuildParts", 0.01f); }
        private float m_a0;
        // world heading of the first plate, while the preview is updated (a0 belongs to the preview)
        private static float s_ghostA0;

        private const int Rows = 2; // each block is two plates long
        private void BuildParts()
        {
            var zn = GetComponent<ZNetView>();
            // Only the owner of the placed block builds the parts. Any other client running this
            // would place a second set.
            if (zn == null || zn.GetZDO() == null || !zn.IsOwner()) { return; }
            var player = Player.m_localPlayer;
            var pos = transform.position;
            var rot = transform.rotation;
            var a0 = m_a0;
            // Lanes are centred on the block. For 3 lanes u0 is -3, the lanes start at -3, -1 and
            // 1 and are 2 wide, so the banks sit at -3 and +3 and the dividers at -1 and 1.
            var u0 = -m_lanes;

            // the block is Rows plates long; the start gate sits on the last row
            var plate = KitShape.Find("straight");
            // After the loop this holds the start of the last row. The gate lookup below matches
            // against it.
            var rowPos = pos;
            for (var row = 0; row < Rows; row++)
            {
                // Every part of a row is built at the row's start point. Only the lateral offset u
                // differs between them.
                rowPos = pos;
                for (var j = 0; j < m_lanes; j++)
                {
                    Build("sledkit_straight", pos, rot, plate.Id, a0, u0 + j * 2f, 1, 0, 0f);
                }
                Build("sledkit_bank", pos, rot, plate.Id, a0, u0, -1, 0, 0f);
                Build("sledkit_bank", pos, rot, plate.Id, a0, u0 + m_lanes * 2f, 1, 0, 0f);
                for (var j = 1; j < m_lanes; j++)
                {
                    // dividers between the lanes
                    Build("sledkit_divider", pos, rot, plate.Id, a0, u0 + j * 2f, 1, 0, 0f);
                }
                // The next row starts at this plate's end point, turned by the block's rotation,
                // and continues at its end heading.
                plate.End(a0, out var endPos, out _, out var endA);
                pos += rot * new Vector3((float)endPos.X, (float)endPos.Y, (float)endPos.Z);
                a0 = (float)endA;
            }

            // start gate across the whole block
            var gate = ZNetScene.instance.GetPrefab(KitGate.Prefabs[0]);
            // The gate is centred on the last floor plate built at the last row's start. If that
            // plate is missing, no gate is placed.
            var lastPlate = KitPiece.Built.LastOrDefault(k => k != null && k.IsFloor && (k.transform.position - rowPos).sqrMagnitude < 0.01f);
            if (gate != null && lastPlate != null)
            {
                // The temporary copy only serves to let KitGate.Align compute the gate's pose. Its
                // network init is turned off while it is created, and turned back on at once so
                // later instantiations behave normally.
                ZNetView.m_forceDisableInit = true;
                var model = UnityEngine.Object.Instantiate(gate, lastPlate.Middle, Quaternion.identity);
                ZNetView.m_forceDisableInit = false;
                KitGate.Align(model.transform, model.GetComponent<KitGate>());
                var gatePos = model.transform.position;
                var gateRot = model.transform.rotation;
                UnityEngine.Object.Destroy(model);
                var piece = gate.GetComponent<Piece>();
                if (player != null && piece != null)
                {
                    player.PlacePiece(piece, gatePos, gateRot, false, false);
                }
            }

            // The block removes itself once its parts are placed. Only the separate plates remain.
            zn.Destroy();
        }


        /// <summary>Join AS the next plate. The ghost is a straight box either way; while it is
        /// placed it tracks the open trail plate nearest its point (facing out away from it), or the
        /// given yaw when none is open. Always returns true.</summary>
        public static bool Align(Transform ghost, KitBlock block,
            Vector3? aimAt = null, float? yaw = null)
        {
            var p = ghost.position;
            if (aimAt != null) { p = aimAt.Value; }

            // plates to continue from: only if the ghost's point is near one (the ghost is a
            // default box until then, so the player sees that nothing is picked up)
            var trail = (KitPiece)null;
            var gap = 3f;
            foreach (var k in KitPiece.Built)
            {
                // Only untapered floor plates count as open ends. Distance is measured to the
                // middle of the plate's far edge, within 3 units.
                if (k == null || !k.IsFloor || k.m_taperL != 0f || k.m_taperR != 0f) { continue; }
                var d = Vector3.Distance(p, k.World(1f, k.EdgeU(-1, 1f) + k.m_width * 0.5f, 0f));
                if (d < gap) { gap = d; trail = k; }
            }
            // the block's offset is taken from the clicked piece, which yaw may rotate: place by
            // the yaw, then pick up the plate on that side of the click
            if (trail != null) { trail.EndPose(out _, out var rt, out var ra); yaw = KitPlacement.Near(trail.GetInstanceID(), 0, rt, ra, yaw); }
            else { yaw = KitPlacement.Near(0, -1, default, 0f, yaw); }
            var best = (KitPiece)null;
            var bd = 3f;
            foreach (var k in KitPiece.Built)
            {
                if (k == null || !k.IsFloor || k.m_taperL != 0f || k.m_taperR != 0f) { continue; }
                k.EndPose(out _, out var kr, out var ka);
                if (!KitPlacement.Faces(kr, ka, yaw)) { continue; }
                var d = Vector3.Distance(p, k.World(1f, k.EdgeU(-1, 1f) + k.m_width * 0.5f, 0f));
                if (d < bd) { bd = d; best = k; }
            }
            // A block that stands on its own starts at heading 0.
            s_ghostA0 = 0f;
            if (best == null)
            {
                ghost.rotation = Quaternion.Euler(0f, yaw ?? ghost.rotation.eulerAngles.y, 0f);
                return true;
            }
            var group = KitPiece.Built.Where(k => k != null && k.IsFloor && best.SamePath(k)).ToList();
            // The ghost is centred on the whole run of side-by-side plates at their end, not on
            // the single nearest lane. The offset is the midpoint between the group's outer edges.
            var off = (group.Min(k => k.EdgeU(-1, 1f)) + group.Max(k => k.EdgeU(1, 1f))) * 0.5f;
            best.EndPose(out var sp, out var sr, out var sa);
            ghost.SetPositionAndRotation(sp + sr * new Vector3(off, 0f, 0f), sr);
            s_ghostA0 = sa;
            return true;
        }

        public static void Register(string station)
        {
            for (var n = 1; n <= Prefabs.Length; n++)
            {
                var pname = Prefabs[n - 1];
                var model = new GameObject(pname + "_model");
                model.SetActive(false);
                var plate = KitShape.Find("straight");
                var snowParts = new List<CombineInstance>();
                var woodParts = new List<CombineInstance>();
                var wallParts = new List<CombineInstance>();
                var step = Matrix4x4.identity;
                for (var row = 0; row < Rows; row++)
                {
                    for (var j = 0; j < n; j++)
                    {
                        // These are the same lane offsets that BuildParts uses, so the icon and
                        // ghost match the built result.
                        var floor = KitModel.Floor(plate, 0f, -n + j * 2f, 2f);
                        snowParts.Add(new CombineInstance { mesh = floor.Snow, transform = step });
                        woodParts.Add(new CombineInstance { mesh = floor.Wood, transform = step });
                    }
                    foreach (var side in new[] { -1, 1 })
                    {
                        var bank = KitModel.Side(plate, 0f, side * n, side, KitKind.Bank, 90f, Vector2.zero);
                        snowParts.Add(new CombineInstance { mesh = bank.Snow, transform = step });
                        woodParts.Add(new CombineInstance { mesh = bank.Wood, transform = step });
                    }
                    for (var j = 1; j < n; j++)
                    {
                        var div = KitModel.Side(plate, 0f, -n + j * 2f, 1, KitKind.Divider, 90f, Vector2.zero);
                        wallParts.Add(new CombineInstance { mesh = div.Snow, transform = step });
                    }
                    // Each row of the model is moved 2*Rows further along.
                    step *= Matrix4x4.Translate(new Vector3(0f, 0f, 2f * Rows));
                }
                MeshKit.Part(model.transform, "snow", Combine(snowParts, pname + "_snow"), TrackMats.Snow, true);
                MeshKit.Part(model.transform, "wood", Combine(woodParts, pname + "_wood"), Mats.Wood, true);
                if (wallParts.Count > 0)
                {
                    MeshKit.Part(model.transform, "walls", Combine(wallParts, pname + "_walls"), TrackMats.WallSnow, true);
                }

                var icon = Pieces.RenderIcon(model, Quaternion.Euler(32f, 0f, 0f) * Quaternion.Euler(0f, 205f, 0f));

                var defn = new PieceConfig();
                defn.Name = "$" + pname;
                defn.Description = "$sledkit_startblock_desc";
                defn.PieceTable = "Hammer";
                defn.Category = "SledRace";
                defn.CraftingStation = (station ?? "").Trim(); // empty marker = craft anywhere
                defn.Icon = icon;
                // For n = 3 there are 6 boards and 8 posts, which costs 6*3 + 8*3 + 6 = 48 Wood
                // and 6 + 8 + 2 = 16 Resin.
                var boards = n * 2;
                var posts = (2 + 2) + 2 * (n - 1);
                defn.AddRequirement(new RequirementConfig("Wood", boards * 3 + posts * 3 + 6, 0, true));
                defn.AddRequirement(new RequirementConfig("Resin", boards + posts + 2, 0, true));
                var custom = new CustomPiece(pname, "wood_beam", defn);

                // If the base piece could not be cloned, this lane count is skipped and its model
                // is discarded.
                if (custom.PiecePrefab == null) { UnityEngine.Object.Destroy(model); continue; }
                var piece = custom.PiecePrefab;
                var root = piece.transform;
                // The cloned beam's own children and colliders are removed at once, so only the
                // kit model and the box below remain. The loop runs backwards because children are
                // removed as it goes.
                for (var i = root.childCount - 1; i >= 0; i--)
                {
                    UnityEngine.Object.DestroyImmediate(root.GetChild(i).gameObject);
                }
                foreach (var other in piece.GetComponents<Collider>())
                {
                    UnityEngine.Object.DestroyImmediate(other);
                }
                model.transform.SetParent(root, false);
                model.SetActive(true);
                foreach (var t in model.GetComponentsInChildren<Transform>(true))
                {
                    // The model's objects take the piece's layer, so it is hit and handled like
                    // the piece itself.
                    t.gameObject.layer = piece.layer;
                }

                // placeable on the ground as well as on other pieces
                var col = piece.AddComponent<BoxCollider>();
                // The box covers the full block: n*2 wide, 0.4 high, and 4*Rows long starting at
                // the piece's origin.
                col.center = new Vector3(0f, 0.2f, 2f * Rows);
                col.size = new Vector3(n * 2f, 0.4f, 4f * Rows);
                var pc = piece.GetComponent<Piece>();
                pc.m_groundOnly = false;
                pc.m_clipEverything = true;
                // which lane count the placement should build
                piece.AddComponent<KitBlock>().m_lanes = n;
                // A blank station name leaves the piece without a crafting station.
                if (string.IsNullOrWhiteSpace(station))
                {
                    custom.Piece.m_craftingStation = null;
                }

                KitPieces.Prefabs.Add(piece);
                PieceManager.Instance.AddPiece(custom);
            }
        }

        private static Mesh Combine(List<CombineInstance> parts, string name)
        {
            // 32-bit indices let the merged mesh of up to four lanes and two rows go past the
            // 65535-vertex limit of 16-bit indices.
            var mesh = new Mesh { name = name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            mesh.CombineMeshes(parts.ToArray(), true, true);
            return mesh;
        }

        /// <summary>Table entry: placing it in the world builds the parts, which can then be edited.</summary>
        public static IEnumerable<(string Token, string En, string De)> Names()
        {
            for (var n = 1; n <= Prefabs.Length; n++)
            {
                yield return (Prefabs[n - 1],
                    n == 1 ? "Start block, one lane" : $"Start block, {n} lanes",
                    n == 1 ? "Startblock, eine Spur" : $"Startblock, {n} Spuren");

            }
            yield return ("sledkit_startblock_desc",
                "A ready start: lanes side by side, two plates long, with banks, dividers and a start gate. " +
                "Built, it becomes those parts (each to change, take apart or extend like any). " +
                "It joins an open run end, or stands where you put it.",
                "Ein fertiger Start: Spuren nebeneinander, zwei Platten lang, mit Banden, Spurtrennern und Starttor. " +
                "Gebaut wird er zu diesen Teilen (jedes einzeln änderbar, abbaubar und verlängerbar). " +
                "Er rastet an ein offenes Bahnende an oder steht, wo du ihn hinsetzt.");
        }
    }
}
