/*
 * Builds a lookup in Awake from the id StringPool.Add returns for each bond name to that bond's
 * transform; GetBondByName then queries it by id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Framework;

public class RoleBondData : MonoBehaviour
{
    [Serializable]
    public class bondInfo
    {
        public string bondName;
        public Transform bondTrans;
    }

    private Dictionary<int, Transform> bondDic;
    public bondInfo[] bonds;

    void Awake()
    {
        int len = bonds.Length;
        bondDic = new Dictionary<int, Transform>();
        for (int i = 0; i < len; i++)
        {
            int nameId = StringPool.Add(bonds[i].bondName);
            // When two entries yield the same id, the first one is kept.
            if(!bondDic.ContainsKey(nameId))
            {
                bondDic.Add(nameId, bonds[i].bondTrans);               
            }
        }
    }

    public Transform GetBondByName(int nameId)
    {
        // Stays null for an id with no bond.
        Transform t = null;
        bondDic.TryGetValue(nameId, out t );
        return t;
    }
}
