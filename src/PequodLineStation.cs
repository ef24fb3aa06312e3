/*
 * Attaches interaction to the harpoon holder amidships on a ship. While a sailing hunt voyage is
 * tied to this ship, hovering and using the holder offer a "payout" request when the line strains.
 * Otherwise they pass through to the ship's fishing rig when boat fishing is enabled. Build
 * creates the holder model and, outside preview, adds the collider and this component wired to the
 * ship.
 */
using UnityEngine;

namespace BetterAngling
{
    public sealed class PequodLineStation : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The greatest distance from which a sailor can pay out the line.
        /// </summary>
        internal const float Reach = 2.6f;
        internal static readonly Vector3 Mount = new Vector3(0, 1.24f, 1.55f);
        internal static readonly Vector3 Lead = Mount + Vector3.up * .22f;

        private Ship ship;
        private ShipFishingRig rig;

        /// <summary>
        /// The materials are taken from named children of the hull art. A preview returns before
        /// the collider and component are added, so a previewed holder cannot be interacted with.
        /// </summary>
        internal static void Build(Transform parent, Ship ship, Transform hullArt, bool preview)
        {
            var holder = new GameObject("Amidships harpoon holder");
            holder.transform.SetParent(parent, false);
            holder.transform.localPosition = Mount;
            var oak = hullArt.Find("Sun bleached oak").GetComponent<Renderer>().sharedMaterial;
            var iron = hullArt.Find("Blackened forged iron").GetComponent<Renderer>().sharedMaterial;
            RigVisual.BuildHarpoonHolder(holder.transform, oak, iron);
            if (preview) return;
            var collider = holder.AddComponent<BoxCollider>();
            collider.center = new Vector3(0, -.1f, 0);
            collider.size = new Vector3(.65f, .8f, .47f);
            var post = holder.AddComponent<PequodLineStation>();
            post.ship = ship;
            post.rig = ship.GetComponent<ShipFishingRig>();
        }

        /// <summary>
        /// Watch returns the voyage only when it is sailing and this ship's ZDO id matches the
        /// voyage's ship id.
        /// </summary>
        private HuntVoyage Watch
        {
            get
            {
                var voyage = HuntStory.Instance?.Local.Voyage;
                return voyage?.Status == VoyageStatus.Sailing &&
                       ship.m_nview?.GetZDO()?.m_uid == new ZDOID(voyage.ShipUser, voyage.ShipId)
                    ? voyage
                    : null;
            }
        }

        public string GetHoverName() => "Amidships harpoon holder";

        public float GetHoverOffset() => .24f;

        public string GetHoverText()
        {
            var voyage = Watch;
            // A straining line takes priority over every other hover text.
            if (voyage?.LineStraining == true)
                return global::Localization.instance.Localize(GetHoverName() +
                                                              "\n[<color=yellow><b>$KEY_Use</b></color>] Pay out line");
            // Rig text appears only when no voyage is tied to this ship and boat fishing is
            // enabled.
            if (voyage == null && rig?.Data != null && (BoatFishing.Instance?.Enabled.Value ?? false))
                return rig.HoverText(RigStation.Harpoon);
            return GetHoverName();
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using an item goes to the rig only outside a hunt on this ship.
            if (user is Player player && Watch == null && rig != null && (BoatFishing.Instance?.Enabled.Value ?? false))
                return rig.UseItem(player, item, RigStation.Harpoon);
            return false;
        }

        public bool Interact(Humanoid sailor, bool hold, bool alt)
        {
            var voyage = Watch;
            if (voyage == null)
            {
                if (sailor is Player player && rig != null && (BoatFishing.Instance?.Enabled.Value ?? false))
                    return rig.Interact(player, hold, alt, RigStation.Harpoon);
                return false;
            }

            // Held presses, remote players, a slack line, or standing more than 2.6 units away are
            // all refused.
            if (hold || sailor != Player.m_localPlayer || voyage?.LineStraining != true ||
                Vector3.Distance(sailor.transform.position, transform.position) > Reach)
                return false;
            // The request carries this ship's ZDO id.
            HuntStory.Instance.Send("payout", ship.m_nview.GetZDO().m_uid);
            return true;
        }
    }
}
