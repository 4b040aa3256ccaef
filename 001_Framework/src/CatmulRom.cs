using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Catmull-Rom spline through the given points. GetPoint(t) runs over the whole path for t in
/// 0..1, each span between two points taking an equal share of t; GetPoints returns the path
/// sampled with part steps per span. The missing neighbours at both ends are mirrored, so the path
/// starts at the first point and ends at the last.
/// </summary>
public class CatmulRom : ILinerPath
{
    private List<Vector3> points;
    private List<Vector3> pathPoints;

    public CatmulRom(List<Vector3> points, int part)
    {
        // A copy, so the caller may reuse its list.
        this.points = new List<Vector3>(points);

        // part steps per span plus the last point: 3 points and part 20 give 41 points.
        int steps = (this.points.Count - 1) * part;
        pathPoints = new List<Vector3>(steps + 1);
        for (int i = 0; i <= steps; i++)
        {
            pathPoints.Add(GetPoint((float)i / steps));
        }
    }

    public List<Vector3> GetPoints()
    {
        return pathPoints;
    }

    public Vector3 GetPoint(float t)
    {
        int spans = points.Count - 1;
        float u = Mathf.Clamp01(t) * spans;
        int i = Mathf.Min((int)u, spans - 1);
        float f = u - i;

        Vector3 p1 = points[i];
        Vector3 p2 = points[i + 1];
        Vector3 p0 = i > 0 ? points[i - 1] : 2f * p1 - p2;
        Vector3 p3 = i + 2 <= spans ? points[i + 2] : 2f * p2 - p1;

        // f = 0 gives p1 and f = 1 gives p2; p0 and p3 shape the tangents.
        return 0.5f * (2f * p1 + (p2 - p0) * f + (2f * p0 - 5f * p1 + 4f * p2 - p3) * (f * f) + (3f * p1 - p0 - 3f * p2 + p3) * (f * f * f));
    }
}
