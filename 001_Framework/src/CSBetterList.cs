/*
 * A list wrapper whose logical size can be reset without discarding the backing List, so Add
 * overwrites old slots before growing it.
 */
using Unity.Mathematics;
using System.Collections.Generic;
using UnityEngine;

public class CSBetterList<T>
{
	public List<T> buffer;
	public int size = 0;

	public CSBetterList ()
	{
		buffer = new List<T> ();
	}

	public int Count {
		get { return size; }
	}

	public T this [int i] {
		get {
			return buffer [i];
		}
		set {
			buffer [i] = value;
		}
	}

	private void Trim ()
	{
		if (size > 0) {
			if (size < buffer.Count)
				buffer.RemoveRange (size, buffer.Count - size);
		} else
			buffer = null;
	}


	public void Clear ()
	{
		// Stored items stay in buffer; Release clears them as well.
		size = 0;
	}

	public void Release ()
	{
		size = 0;
		if (null != buffer) {
			buffer.Clear ();
		}
	}


	public void Add (T item)
	{
		if (size == buffer.Count)
			buffer.Add (item);
		else
			buffer [size] = item;
		size += 1;
	}
}
