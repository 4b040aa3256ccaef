/*
 * Cycles through weighted random animator triggers. Each pick fires a trigger, then waits out the
 * clip length a chosen number of extra times before picking again. ClipArgs supplies each trigger,
 * its weight, clip length and repeat range.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;  
using System;
using Unity.Mathematics;
using UnityEngine.UIElements;
  
  
public class ShowCtr : MonoBehaviour
{
    Animator animator;
    
    public List<AnimationArgs> ClipArgs;

    void Start()
    {
        animator = this.GetComponent<Animator>();
        GenerateNextClip();
    }
     
    IEnumerator PlayNextClip(float timeLength,int playNums)
    {
        // Waits 95% of the clip length, so a 2-second clip waits 1.9 seconds.
        yield return new WaitForSeconds(timeLength+timeLength*(-0.05f));
        // Repeats only wait again and never refire the trigger, so a playNums of n gives n + 1
        // waits before the next pick.
        if (playNums > 0)
        {
            playNums--;
            StartCoroutine(PlayNextClip(timeLength,playNums));
        }
        else
        {
            GenerateNextClip();
        }
        yield return null;
    }

    void PlayClipAndNextClip(string trigerName,int playNums,float time)
    {
        animator.SetTrigger(trigerName);
        StartCoroutine(PlayNextClip(time,playNums));
    }

    private void GenerateNextClip()
    {
 
        // An empty list ends the cycle for good.
        if (ClipArgs.Count == 0)
        {
            return;
        } 
        
         
        
        int totalWight = 0;
        foreach (var Arg in ClipArgs)
        {
            totalWight += Arg.Wight;
        }
        // p runs from 1 to totalWight. With weights 2 and 3, p is 1 to 5: values 1–2 pick the
        // first clip and 3–5 the second.
        int p = Rand(totalWight);
        // Fallback when no range matches: if every weight is 0, p is 1 and the first clip is used.
        var animationArgs = ClipArgs[0];
        
        int index = 0;
        foreach (var Arg in ClipArgs)
        {
            index += Arg.Wight;
            if (p <= index)
            {
                animationArgs = Arg;
                break;
            }
        }
        
        // Integer Random.Range excludes MaxPlayerNums, so a range of 1 to 3 gives 1 or 2 repeats.
        PlayClipAndNextClip(animationArgs.Triger,Rand(animationArgs.MinPlayNums,animationArgs.MaxPlayerNums),animationArgs.animationTime);
    }
    
    int Rand(int num)
    {  
        return UnityEngine.Random.Range(1, num + 1);
    }
    
    int Rand(int min,int max)
    {  
        return UnityEngine.Random.Range(min, max);
    } 
}
