/*
 * Each frame pushes the world position of every listed transform into the active
 * EffectGrassParticle, which submits them in its LateUpdate later the same frame.
 */
using UnityEngine;

namespace Framework
{
    public class EffectGrassPosSyn:MonoBehaviour
    {
        
        public Transform [] transList;

        private void Update()
        {
            if(transList == null)
                return;
            if(EffectGrassParticle.Instance !=null)
                for (int i = 0; i < transList.Length; i++)
                {
                    EffectGrassParticle.Instance.SetPos(transList[i].position);
                }
        }
    }
}
