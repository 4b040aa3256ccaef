/*
 * An asset holding an array of damage number styles.
 */
using System.Collections.Generic;
using UnityEngine;

using SectionData = System.Collections.Generic.Dictionary<int,CSDamageStyle>;

public class CSDamageStyleConfig : ScriptableObject{
	public CSDamageStyle[] styles;
}
