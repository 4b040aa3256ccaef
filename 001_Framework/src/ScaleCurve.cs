/*
 * Sets local scale each frame from three curves, sampled at elapsed time divided by constTime and
 * multiplied by multi. The timer restarts from zero on each enable.
 */
using UnityEngine;

public class ScaleCurve : MonoBehaviour
{
    private float time = 0;
    public AnimationCurve x;
    public AnimationCurve y;
    public AnimationCurve z;

    public float constTime = 1;
    public float multi = 1;

    private void Start()
    {
        time = 0;
    }

    void OnEnable()
    {
        time = 0;
    }

    void Update()
    {
        time += Time.deltaTime;
        // With constTime 2, after one second t is 0.5. t keeps growing past 1, so the curves' wrap
        // settings decide the scale from then on.
        float t = time / constTime;
        float valuex = x.Evaluate(t)*multi;
        float valuey = y.Evaluate(t) * multi;
        float valuez = z.Evaluate(t) * multi;
        transform.localScale = new Vector3(valuex, valuey, valuez);
    }
}
