using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Bezier curve of the given control points (four make a cubic): GetPoint(0) is the first point,
/// GetPoint(1), and any t past it, the last; the points between pull the curve. GetPoints
/// returns the control points.
/// </summary>
public class Bezier : ILinerPath
{
    private List<Vector3> points;
    private Vector3[] work;

    public Bezier(List<Vector3> points)
    {
        this.points = new List<Vector3>(points);
        work = new Vector3[this.points.Count];
    }

    public List<Vector3> GetPoints()
    {
        return points;
    }

    public Vector3 GetPoint(float t)
    {
        // De Casteljau: repeated linear steps between neighbours until one point is left.
        for (int i = 0; i < work.Length; i++)
        {
            work[i] = points[i];
        }
        for (int n = work.Length - 1; n > 0; n--)
        {
            for (int i = 0; i < n; i++)
            {
                work[i] = Vector3.Lerp(work[i], work[i + 1], t);
            }
        }
        return work[0];
    }
}
