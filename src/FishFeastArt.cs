/*
 * Describes feasts as data and rebuilds a feast platter around custom art. Every platter collider
 * except the one named "collider" is turned off, and that one is resized to the art's mesh bounds.
 * One feast level is wired per "Serving N" child of the art. The prepared item gets a shrunken
 * copy of the same art.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// Ids gain a "BA_" prefix, and PreparedId appends "_Material", so an id of "Chowder" becomes
    /// "BA_Chowder" and "BA_Chowder_Material".
    /// </summary>
    internal sealed class FishFeast
    {
        internal readonly string Id;
        internal readonly string Name;
        internal readonly string Description;
        internal readonly string Tier;
        internal readonly string MeshId;
        internal readonly(string Item, int Amount)[] Ingredients;

        internal string PreparedId => Id + "_Material";

        internal FishFeast(string id, string name, string description, string tier, string meshId, params(string Item, int Amount)[] ingredients)
        {
            Id = "BA_" + id;
            Name = name;
            Description = description;
            Tier = tier;
            MeshId = meshId;
            Ingredients = ingredients;
        }
    }

    internal static class FishFeastArt
    {
        internal static void Apply(GameObject platter, GameObject prepared, string meshId)
        {
            var feast = platter.GetComponent<Feast>();
            var visual = MarineItemArt.Replace(platter);
            visual.SetParent(platter.transform, false);

            var art = HuntRelicArt.Build(visual, meshId, Vector3.zero, 1f);
            // Requires a child named "collider" that carries a BoxCollider; every other collider,
            // including inactive ones, is disabled.
            var collider = platter.transform.Find("collider").GetComponent<BoxCollider>();
            foreach (var item in platter.GetComponentsInChildren<Collider>(true))
            {
                item.enabled = item == collider;
            }

            var filters = art.GetComponentsInChildren<MeshFilter>(true);
            // Needs at least one mesh filter. Bounds are combined in each mesh's own local space,
            // without child transforms applied.
            var bounds = filters[0].sharedMesh.bounds;
            foreach (var filter in filters)
            {
                bounds.Encapsulate(filter.sharedMesh.bounds);
            }
            // The collider's transform is reset so that the centre and size apply directly in the
            // platter's space.
            collider.transform.localScale = Vector3.one;
            collider.transform.localPosition = Vector3.zero;
            collider.center = bounds.center;
            collider.size = bounds.size;

            feast.m_foodItem = platter.GetComponent<ItemDrop>();
            feast.m_feastParts = new List<Feast.FeastLevel>(feast.m_eatStacks);
            // The art needs children "Serving 1" to "Serving N", where N is m_eatStacks, or this
            // throws. With four stacks the thresholds are 0.25, 0.5, 0.75 and 1.
            for (int i = 1; i <= feast.m_eatStacks; ++i)
            {
                var serving = art.transform.Find("Serving " + i);
                if (!serving) throw new InvalidOperationException(meshId + " is missing serving " + i);
                feast.m_feastParts.Add(new Feast.FeastLevel
                {
                    m_onAboveEquals = serving.gameObject,
                    m_threshold = (float)i / feast.m_eatStacks
                });
            }

            var preparedVisual = MarineItemArt.Replace(prepared);
            var packed = UnityEngine.Object.Instantiate(art, preparedVisual, false);
            packed.name = "Packed platter";
            // The prepared copy is scaled to 0.55, and every transform under its visual is moved
            // to the prepared prefab's layer.
            packed.transform.localScale = Vector3.one * .55f;
            foreach (var transform in preparedVisual.GetComponentsInChildren<Transform>())
            {
                transform.gameObject.layer = prepared.layer;
            }
        }
    }
}
