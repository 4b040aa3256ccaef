/*
 * Sets the playback speed of one named state of the Animation on the same object at Start.
 */
using UnityEngine;

public class AnimaCtr : MonoBehaviour {
    private Animation anima;
    public string animaName = "Take 001";
    public float animaSpeed = 1.0f;

	void Start () {
        anima = this.gameObject.GetComponent<Animation>();
        anima[animaName].speed = animaSpeed;
    }
	
	void Update () {

	}
}
