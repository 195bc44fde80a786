/*
 * Acts as the controller a seated player drives: leaving the seat and each control input are
 * passed on to the owning sled, tagged with this seat's index. The seat counts as valid only while
 * that sled is still active.
 */
using UnityEngine;

namespace Sledding.Gameplay
{
    /// <summary>A sled seat: passes the rider's controls on to the sled.</summary>
    public class SledSeat : MonoBehaviour, IDoodadController
    {
        public Sled m_sled;
        public int m_index;

        public void OnUseStop(Player player)
        {
            if (m_sled != null)
            {
                m_sled.OnSeatLeft(this, player);
            }
            else if (player.IsAttached())
            {
                // Without a sled there is nothing to notify, so the player is detached here
                // directly.
                player.AttachStop();
            }
        }

        public void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block)
        {
            if (m_sled != null)
            {
                m_sled.SetInput(m_index, moveDir, run);
            }
        }

        public Component GetControlledComponent()
        {
            return m_sled;
        }

        public Vector3 GetPosition()
        {
            return transform.position;
        }

        public bool IsValid()
        {
            return this != null && m_sled != null && m_sled.isActiveAndEnabled;
        }
    }
}
