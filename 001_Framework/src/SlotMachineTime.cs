/*
 * Serializable pair of an int count and a float time, with no behavior of its own.
 */
using System;

[Serializable]
public class SlotMachineTime
{
    public int count;
    public float time;
}
