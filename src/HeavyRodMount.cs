using UnityEngine;

namespace BetterAngling;

/// <summary>
/// A lashed saddle on a station that holds a heavy rod by its butt, heel down and tilted back.
/// </summary>
internal sealed class HeavyRodMount
{
    // Offset of the rod's heel from the butt socket, in the rod's own frame.
    internal static readonly Vector3 Heel = new Vector3(0f, 0.024f, -0.2f);

    private readonly Transform foot;
    private readonly Transform socket;
    private readonly BoxCollider reach;

    // Shared by every mount, so they are built once.
    private static Material hemp;
    private static Material iron;
    private static Mesh lashings;

    /// The butt socket's position.
    internal Vector3 Pivot { get { return socket.position; } }

    /// Builds the saddle onto the station, below which the rod is held.
    internal HeavyRodMount(Transform station)
    {
        // The saddle and heel box wear the station post's own material.
        Material material = station.Find("Post").GetComponent<Renderer>().sharedMaterial;
        // Unity's null check also catches a material destroyed since, and rebuilds it.
        if (!hemp) hemp = MarineItemArt.Material(new Color(0.69f, 0.51f, 0.31f));
        if (!iron) iron = MarineItemArt.Material(new Color(0.27f, 0.21f, 0.19f));

        foot = new GameObject("Lashed rod saddle").transform;
        foot.SetParent(station, false);
        // A block and a bearing, lashed with hemp.
        RigVisual.Primitive(foot, "Saddle block", PrimitiveType.Cube,
            new Vector3(0f, 0.18f, 0f), new Vector3(0.33f, 0.25f, 0.25f), material, null);
        RigVisual.Primitive(foot, "Swivel bearing", PrimitiveType.Cylinder,
            Vector3.up * 0.32f, new Vector3(0.22f, 0.037f, 0.22f), iron, null);
        Lash(foot);

        socket = new GameObject("Swivelling butt socket").transform;
        socket.SetParent(foot, false);
        socket.localPosition = Vector3.up * 0.395f;
        RigVisual.Primitive(socket, "Heel box", PrimitiveType.Cube,
            Vector3.forward * 0.048f, new Vector3(0.159f, 0.143f, 0.22f), material, null);
        foreach (float at in new[]{ -0.052f, 0.132f })
        {
            RigVisual.Primitive(socket, "Ferrule", PrimitiveType.Cube,
                Vector3.forward * at, new Vector3(0.173f, 0.155f, 0.032f), iron, null);
        }
        RigVisual.Primitive(socket, "Hinge pin", PrimitiveType.Cylinder,
            Vector3.zero, new Vector3(0.054f, 0.113f, 0.054f), iron,
            Quaternion.Euler(0f, 0f, 90f));

        // As a trigger, it marks the reach around the station without blocking anything.
        reach = station.gameObject.AddComponent<BoxCollider>();
        reach.isTrigger = true;
        reach.center = new Vector3(0f, 0.4f, 0f);
        reach.size = new Vector3(1.34f, 1.32f, 1.12f);
    }

    /// Three hemp turns on each side of the saddle, each a ring of rods; the mesh is built once
    /// and reused by later mounts.
    private static void Lash(Transform foot)
    {
        if (lashings)
        {
            // Later mounts share the first mount's mesh instead of rebuilding all 48 rods: 8 per
            // ring, 3 turns, 2 sides.
            GameObject turns = new GameObject("Hemp turns around cleat",
                typeof(MeshFilter), typeof(MeshRenderer));
            turns.transform.SetParent(foot, false);
            turns.GetComponent<MeshFilter>().sharedMesh = lashings;
            turns.GetComponent<MeshRenderer>().sharedMaterial = hemp;
            return;
        }
        FittingItemArt.Shape shape = new FittingItemArt.Shape();
        // Side takes only -1 and 1, which mirrors each turn across the saddle.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int turn = 0; turn < 3; turn++)
            {
                // Each turn sits wider than the last. For example, turn 2 on side 1 gives across
                // 0.149 and around 0.21.
                float across = side * (0.095f + turn * 0.027f);
                float around = side * (0.178f + turn * 0.016f);
                Vector3[] ring =
                {
                    new Vector3(across,  0.316f, -0.102f),
                    new Vector3(across,  0.316f,  0.102f),
                    new Vector3(across,  0.297f,  0.135f),
                    new Vector3(across,  0.106f,  0.135f),
                    new Vector3(around,  0.152f,  0.026f),
                    new Vector3(around,  0.152f, -0.026f),
                    new Vector3(across,  0.106f, -0.135f),
                    new Vector3(across,  0.297f, -0.135f)
                };
                for (int corner = 0; corner < ring.Length; corner++)
                {
                    // The modulo joins the last corner back to the first, which closes the ring.
                    shape.Rod(ring[corner], ring[(corner + 1) % ring.Length], 0.0125f);
                }
            }
        }
        shape.Finish(foot, "Hemp turns around cleat", hemp);
        // This relies on Finish leaving a child under foot with this same name. Its mesh is then
        // kept for later mounts.
        lashings = foot.Find("Hemp turns around cleat").GetComponent<MeshFilter>().sharedMesh;
    }

    /// Tilts the socket to the rod's posture and places the rod so its heel sits in the socket.
    internal void Pose(Transform rod, Quaternion posture)
    {
        // The socket tilts 39.7° back from the rod's posture. Only its rotation changes, so Pivot
        // stays where it was.
        socket.rotation = posture * Quaternion.Euler(-39.7f, 0f, 0f);
        // Heel is in the rod's own frame, so rotating it by the posture and subtracting it from
        // Pivot puts the heel exactly in the socket.
        rod.SetPositionAndRotation(Pivot - posture * Heel, posture);
    }

    internal void Remove()
    {
        if (reach)
        {
            // Destroy only takes effect at the end of the frame, so disabling first keeps the
            // trigger out of contact checks until then.
            reach.enabled = false;
            Object.Destroy(reach);
        }
        // The socket and every part are children of foot, so this removes them all.
        if (foot) Object.Destroy(foot.gameObject);
    }
}
