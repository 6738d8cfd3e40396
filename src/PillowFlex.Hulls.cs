using UnityEngine;

namespace CalsaRia;

internal sealed partial class PillowFlex
{
    /// <summary>
    /// Moves each hull with the bend: its rest centre goes where Shape maps it and its rotation is
    /// turned by the bend at that height. Shape is in the visuals' rest frame and the hulls in the
    /// hitboxes' frame, so centres are shifted between the two. The room check box is moved and
    /// resized by as much as the box around all hulls changed.
    /// </summary>
    private void ApplyHulls()
    {
        Vector3 toVisuals = hitboxes.localPosition - visualOrigin;
        Bounds rest = default, moved = default;
        bool any = false;
        foreach (var pose in hulls)
        {
            if (!pose.Transform) continue;
            Vector3 center = pose.Center + toVisuals;
            Quaternion rotation = Shape.RotationAt(center.y) * pose.Rotation;
            Vector3 position = Shape.MapPoint(center) - toVisuals - rotation * pose.MeshBounds.center;
            pose.Transform.localRotation = rotation;
            pose.Transform.localPosition = position;
            Bounds before = HullBox(pose.Position, pose.Rotation, pose.MeshBounds);
            Bounds after = HullBox(position, rotation, pose.MeshBounds);
            if (any)
            {
                rest.Encapsulate(before);
                moved.Encapsulate(after);
            }
            else
            {
                rest = before;
                moved = after;
                any = true;
            }
        }
        if (!any || !room) return;
        room.CheckPosition = roomCenter + (moved.center - rest.center);
        room.currentSize = roomSize + (moved.size - rest.size);
    }

    private static Bounds HullBox(Vector3 position, Quaternion rotation, Bounds mesh)
    {
        Bounds box = new(position + rotation * mesh.min, Vector3.zero);
        for (int i = 1; i < 8; i++)
            box.Encapsulate(position + rotation * new Vector3(
                (i & 1) != 0 ? mesh.max.x : mesh.min.x,
                (i & 2) != 0 ? mesh.max.y : mesh.min.y,
                (i & 4) != 0 ? mesh.max.z : mesh.min.z));
        return box;
    }
}
