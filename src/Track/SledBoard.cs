/*
 * A leaderboard post that shows race times on a floating text label. Each frame, when the local
 * player is within 30 units and at least six seconds have passed since the last request, it asks
 * RaceDirectory for board data under the track name stored in its ZDO, then renders the answer as
 * rich text. Typing on the board sends the new name by RPC, which only the owner writes, and
 * resets the timer so the next Update asks again. Awake must find a valid ZDO, or the component
 * disables itself and Start skips building the label.
 */
using System;
using System.Linq;
using System.Text;
using Jotunn.Utils;
using Sledding.Gameplay;
using TMPro;
using UnityEngine;

namespace Sledding.Track
{
    /// <summary>
    /// A leaderboard post. <see cref="Shown"/> keeps what it last showed.
    /// </summary>
    public class SledBoard : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        private const string KeyTrack = "sb_track";
        private const float Near = 30f, Every = 6f;

        private ZNetView m_nview;
        private Piece m_piece;
        private TextMeshPro m_text;
        /// <summary>
        /// Starting at -100 makes the first Update in range ask at once instead of waiting six
        /// seconds.
        /// </summary>
        private float m_askedAt = -100f;
        private string m_shown = "";

        internal string Shown => m_shown;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_piece = GetComponent<Piece>();
            // Without a ZDO the RPC cannot be registered; disabling also stops Update, and Start
            // checks the same flag.
            if (m_nview == null || m_nview.GetZDO() == null)
            {
                enabled = false;
                return;
            }
            m_nview.Register<string>("SB_Name", RPC_Name);
        }

        private void Start()
        {
            if (!enabled) return;

            var go = new GameObject("text");
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 2.1f, -0.035f);
            m_text = go.AddComponent<TextMeshPro>();

            // Borrows the font of the game's sign prefab when found; otherwise the TextMeshPro
            // default stays.
            var sign = ZNetScene.instance?.GetPrefab("sign")?.GetComponentInChildren<TMP_Text>(true);
            if (sign != null) m_text.font = sign.font;

            m_text.rectTransform.sizeDelta = new Vector2(2.8f, 1.85f);
            m_text.fontSize = 1.5f;
            // Auto-sizing between 0.6 and 2.2 lets a long board shrink to fit the 2.8 by 1.85 box.
            m_text.enableAutoSizing = true;
            m_text.fontSizeMin = 0.6f;
            m_text.fontSizeMax = 2.2f;
            m_text.alignment = TextAlignmentOptions.Top;
            m_text.color = new Color(0.96f, 0.90f, 0.76f);
            m_text.text = Lang.T("sledrace_board_wait");
        }

        /// <summary>
        /// Cleaned on every read, so a name set through any path passes the same filter; empty
        /// means the board shows all courses.
        /// </summary>
        public string Track =>
            m_nview != null && m_nview.IsValid() ? RaceDirectory.Clean(m_nview.GetZDO().GetString(KeyTrack, "")) : "";

        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid() || Player.m_localPlayer == null) return;
            // Example: asked at 10s, now 14s gives 4 < 6, so skip; at 16.5s with the player 20
            // units away it refreshes.
            if (Time.time - m_askedAt < Every ||
                Vector3.Distance(Player.m_localPlayer.transform.position, transform.position) > Near) return;

            Refresh();
        }

        internal void Refresh()
        {
            // Stamped before the request, so a slow answer does not trigger a new request every
            // frame.
            m_askedAt = Time.time;
            string track = Track;
            RaceDirectory.Request(RaceDirectory.Ask.Board, track, answer =>
            {
                // The callback may arrive after the board is destroyed (Unity's null check) or
                // renamed; such answers are dropped.
                if (this == null || Track != track) return;      // gone, or renamed since
                m_shown = Render(track, answer);
                if (m_text != null) m_text.text = m_shown;
            });
        }

        /// <summary>A named track's best times, or else each course's record — time, who ran it, and the sled.</summary>
        private static string Render(string track, string answer)
        {
            var sb = new StringBuilder();
            sb.Append("<b>").Append(track.Length > 0
                ? Lang.T("sledrace_board_track", track)
                : Lang.T("sledrace_board_all")).Append("</b>\n");

            // Each non-empty answer line is a course name, a tab, then runs text parsed by
            // SledGate.Results; a line without a tab is a name with no runs. Courses with no
            // parsed runs are dropped.
            var lines = answer.Split('\n').Where(l => l.Length > 0)
                .Select(l => { int tab = l.IndexOf('\t');
                               return (name: tab < 0 ? l : l.Substring(0, tab),
                                       runs: tab < 0 ? "" : l.Substring(tab + 1)); })
                .Select(r => (r.name, runs: SledGate.Results(r.runs)))
                .Where(r => r.runs.Count > 0)
                .ToList();

            if (lines.Count == 0)
                return sb.Append("\n<color=#B0A890>").Append(Lang.T("sledrace_board_none")).Append("</color>").ToString();

            // For a named track, show its ten best times; otherwise one record per course.
            if (track.Length > 0)
            {
                // Runs from every line are pooled and sorted by seconds, so the ten fastest are
                // listed whatever their line; only the first is gold.
                var best = lines.SelectMany(r => r.runs).OrderBy(r => r.Seconds).Take(10).ToList();
                for (int i = 0; i < best.Count; i++)
                    sb.Append(i == 0 ? "<color=#FFD25A>" : "").Append(i + 1).Append(".  ")
                      .Append(Sled.Clock(best[i].Seconds)).Append("  ").Append(best[i].Pilot)
                      .Append("  <size=70%><color=#B0A890>").Append(SledName(best[i].Sled)).Append("</color></size>")
                      .Append(i == 0 ? "</color>" : "").Append('\n');
                return sb.ToString();
            }

            // At most twelve courses are listed, each with the first run Results returned for it.
            foreach (var r in lines.Take(12))
            {
                var best = r.runs[0];
                sb.Append(r.name.Length > 0 ? r.name : Lang.T("sledrun_track_unnamed")).Append("  ")
                  .Append("<color=#FFD25A>").Append(Sled.Clock(best.Seconds)).Append("</color>  ")
                  .Append(best.Pilot).Append("  <size=70%><color=#B0A890>").Append(SledName(best.Sled))
                  .Append("</color></size>\n");
            }
            return sb.ToString();
        }

        /// <summary>The sled's display name — the prefab name means nothing to a player.</summary>
        private static string SledName(string prefab)
        {
            // An empty prefab gives an empty string rather than localizing a bare "$".
            return prefab.Length == 0 ? "" : Localization.instance.Localize("$" + prefab);
        }

        private void RPC_Name(long sender, string name)
        {
            // Only the owner writes the ZDO; non-owners ignore the call, and the owner's write
            // reaches other clients through the ZDO.
            if (m_nview.IsOwner())
                m_nview.GetZDO().Set(KeyTrack, RaceDirectory.Clean(name));
        }

        // TextReceiver — typing the track name on the board.
        public string GetText() => Track;
        public void SetText(string text)
        {
            OwnerRpc.Claim(m_nview);
            if (m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC("SB_Name", RaceDirectory.Clean(text));
            m_askedAt = -100f;       // ask again at once, under the new name
        }

        // Hoverable / Interactable.
        public string GetHoverName()
        {
            return m_piece != null ? Localization.instance.Localize(m_piece.m_name) : "";
        }
        public string GetHoverText()
        {
            string t = Track;
            string show = GetHoverName() + "\n" + (t.Length > 0
                ? Lang.T("sledrace_board_shows", t)
                : Lang.T("sledrace_board_shows_all"));
            // The use hint is shown only when access passes; this check does not flash the ward,
            // while Interact repeats it with flashing on.
            if (PrivateArea.CheckAccess(transform.position, 0f, false, false))
                show += "\n[<color=yellow><b>$KEY_Use</b></color>] $sledrace_board_name";
            return Localization.instance.Localize(show);
        }
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || alt) return false;
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            // The typed name is limited to 32 characters and arrives back through SetText.
            TextInput.instance?.RequestText(this, "$sledrace_board_name", 32);
            return true;
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        public float GetHoverOffset() => 0f;
    }
}
