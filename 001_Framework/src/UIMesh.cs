/*
 * Declares an empty MonoBehaviour with no members or behavior.
 */
using UnityEngine;
using UnityEngine.UI;
 

public class UIMesh : MonoBehaviour
{ 
}
