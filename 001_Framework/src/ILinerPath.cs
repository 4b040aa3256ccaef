/*
 * Path contract: sample one point at parameter t, or get the full point list.
 */
using System.Collections.Generic;
using UnityEngine;

public interface ILinerPath
{
    Vector3 GetPoint(float t);
    List<Vector3> GetPoints();
}
