/*
 * Lets players name an arch after a track and passes any locally simulated sled that crosses its
 * plane to Sled.EnterPortal. Each physics tick, every sled inside the arch's frame has its signed
 * distance from the plane stored, and a change from negative to zero or more counts as a crossing.
 * The track name is kept on the shared network object and written only by its owner through the
 * "SP_Name" call. The hover text asks RaceDirectory, at most every three seconds, whether an exit
 * carries the same name, and keeps the answer for later hovers.
 */
using System.Collections.Generic;
using HarmonyLib;
using Sledding.Core;
using Sledding.Gameplay;
using UnityEngine;

namespace Sledding.Track;

/// <summary>Both arches: type the same track name in each and a sled that crosses the
/// near arch is taken to the far one.</summary>
public class SledPortal : MonoBehaviour, Hoverable, Interactable, TextReceiver
{
    /// <summary>
    /// When set, this arch only receives sleds: it checks for no crossings and asks the directory
    /// nothing.
    /// </summary>
    public bool m_exit;
    // half width of the frame a sled counts as being in
    public float m_half = 2.6f;
    // the plane a crossing is decided on
    public float m_lineZ;

    /// <summary>
    /// Holds only arches whose network view had data at Awake; each is removed again on destroy.
    /// </summary>
    public static readonly List<SledPortal> All = new();

    private ZNetView m_nview;
    private Piece m_piece;
    private readonly Dictionary<Sled, float> m_side = new(); // which side of the plane, each sled

    private string m_leadsTo; // where this entrance goes, for the hover
    private float m_askedAt = -10f;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        // Without network data the arch stays disabled, unlisted and without its name call.
        if (m_nview == null || m_nview.GetZDO() == null)
        {
            enabled = false;
            return;
        }

        m_nview.Register<string>("SP_Name", RPC_Name);
        All.Add(this);
    }

    private void OnDestroy() => All.Remove(this);

    public string Track
    {
        get
        {
            if (m_nview == null || !m_nview.IsValid())
                return "";
            return RaceDirectory.Clean(m_nview.GetZDO().GetString(SledGate.KeyTrack, ""));
        }
    }

    private void Update()
    {
        // The offset comes from Time.time alone, so every arch writes the same value in a frame.
        Material veil = TrackMats.Veil;
        if (veil != null)
            veil.mainTextureOffset = new Vector2(Time.time * 0.04f, Time.time * 0.11f);
    }

    private void FixedUpdate()
    {
        if (m_exit || m_nview == null || !m_nview.IsValid())
            return;
        foreach (Sled sled in Sled.All)
        {
            if (sled == null || !sled.IsSimulatedHere)
                continue;
            Vector3 local = transform.InverseTransformPoint(sled.transform.position);
            if (Mathf.Abs(local.x) > m_half || local.y < -1.5f || local.y > 3.6f)
            {
                // Forgetting the sled here means a sled that enters from the side starts with no
                // stored side and cannot trigger on that tick.
                m_side.Remove(sled); // above the arch or off to one side
                continue;
            }

            float z = local.z - m_lineZ;
            // For example, 0.3 m short on the last tick (-0.3) and 0.2 m past now triggers once.
            // Going backwards from positive to negative never triggers.
            if (m_side.TryGetValue(sled, out float was) && was < 0f && z >= 0f)
                sled.EnterPortal(this);
            m_side[sled] = z;
        }

        // Clearing drops every stored side, so a sled that is mid-crossing needs one more tick
        // inside the frame before it can trigger.
        if (m_side.Count > 8)
            m_side.Clear();
    }

    private void RPC_Name(long sender, string name)
    {
        if (m_nview.IsOwner())
            m_nview.GetZDO().Set(SledGate.KeyTrack, RaceDirectory.Clean(name));
    }

    public string GetText() => Track;

    public void SetText(string text)
    {
        OwnerRpc.Claim(m_nview);
        if (m_nview != null && m_nview.IsValid())
            m_nview.InvokeRPC("SP_Name", RaceDirectory.Clean(text));
        // Resetting the time lets the next hover ask about the new name at once.
        m_askedAt = -10f;
    }

    // ---- hover / interact ---------------------------------------------------

    public string GetHoverName() =>
        m_piece != null ? Localization.instance.Localize(m_piece.m_name) : "";

    public string GetHoverText()
    {
        string track = Track;
        string text = GetHoverName() + "\n" + Lang.T("sledrun_portal_tag", track.Length > 0
            ? "<color=orange>" + track + "</color>"
            : Lang.T("sledrun_portal_untagged"));
        if (!m_exit && track.Length > 0)
        {
            // Because m_askedAt starts at -10, the first hover asks straight away.
            if (Time.time - m_askedAt > 3f)
            {
                m_askedAt = Time.time;
                string asked = track;
                RaceDirectory.Request(RaceDirectory.Ask.Exit, track,
                    where => { if (this != null && Track == asked) m_leadsTo = where; });
            }

            if (m_leadsTo != null)
                text += "\n<color=#888888>" + Lang.T(m_leadsTo.Length > 0
                    ? "sledrun_portal_found"
                    : "sledrun_portal_lost") + "</color>";
        }

        text += "\n<color=#888888>" + Lang.T(m_exit ? "sledrun_portal_out_hint" : "sledrun_portal_in_hint") +
                "</color>";
        if (PrivateArea.CheckAccess(transform.position, 0f, false))
            text += "\n[<color=yellow><b>$KEY_Use</b></color>] $sledrun_portal_name";
        return Localization.instance.Localize(text);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || alt)
            return false;
        // A denied player still gets true, so the use is consumed without opening the name box.
        if (!PrivateArea.CheckAccess(transform.position, flash: true))
            return true;
        TextInput.instance?.RequestText(this, "$sledrun_portal_name", 32);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    public float GetHoverOffset() => 0f;
}
