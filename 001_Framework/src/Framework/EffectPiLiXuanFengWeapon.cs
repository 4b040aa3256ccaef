/*
 * Swings rotateObject around this transform on a circle while spinning it, and sends per-ghost
 * matrices and alphas to one PiLiXuanFengEffectRender per submesh. Play finds the weapon's mesh
 * and materials among the children, sets the timing from speedUpRate and starts the effect. Update
 * then, every framePerUpdate frames, moves the object and refreshes the ghosts. Positions are kept
 * in turns, where 1.0 is one full revolution; the callback fires once when the run ends, and
 * OnDisable and OnDestroy reset the renderers for the current rid.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Random = UnityEngine.Random;

namespace Framework
{
    public class EffectPiLiXuanFengWeapon : MonoBehaviour
    {
        public delegate void CallBack(); 

        public GameObject rotateObject;
        public float radius = 1.5f;
        public Vector3 center = Vector3.zero;

        /// <summary>
        /// Degrees of revolution per full self-spin; with 90, the weapon turns 360 degrees every
        /// quarter revolution.
        /// </summary>
        public float RotateOnceInAngle = 90.0f;

        public float startRevolutionPos;

        public float startSelfRotation;

        public float duration = 1f;
        public float revolutionSpeed = 1.0f;

        private float RevolutionPos;
        private float curAngle;
        private float selfRotateAngle;
        private float rx, ry, startValue;

        private CallBack callBack;

        //特效处理
        public PiLiXuanFengInspectorInfo[] propertyInfo;
        private PiLiXuanFengEffectRender[] PLXFRenderers;
        private float timer = 0;
        /// <summary>
        /// Update interval in frames: 1 runs the motion every frame, 3 every third frame.
        /// </summary>
        public float framePerUpdate = 1;

        private long rid;
        private PiLiXuanFengProperty propertyList = new PiLiXuanFengProperty();


        /// <summary>
        /// A submesh past the last material gets no renderer, as the weapon's own renderer draws none
        /// for it.
        /// </summary>
        void InitEffect(Mesh mesh, Material[] mats)
        {
            InitData();
            // Slots for submeshes the mesh lacks stay null, which is why both loops over this
            // array check for null.
            PLXFRenderers = new PiLiXuanFengEffectRender[mats.Length];
            for (int i = 0; i < mesh.subMeshCount && i < mats.Length; i++)
            {
                PLXFRenderers[i] = new PiLiXuanFengEffectRender();
                PLXFRenderers[i].Init(mesh, i, mats[i]);
            }

            isStart = true;
        }

        public void Play(long rid, float speedUpRate, CallBack call)
        {
            // Both factors scale by speedUpRate, so a rate of 2 doubles the run time and the
            // revolution speed, giving four times as many turns overall.
            durationFactor = duration * speedUpRate;
            revolutionSpeedFactor = revolutionSpeed * speedUpRate;
            GameObject weapon = null;
            Mesh mesh = null;
            Material[] mats = null;

            // A skinned mesh takes priority; otherwise a MeshRenderer needs a MeshFilter on the
            // same object.
            var skinnedMesh = GetComponentInChildren(typeof(SkinnedMeshRenderer)) as SkinnedMeshRenderer;
            if (skinnedMesh != null)
            {
                weapon = skinnedMesh.gameObject;
                mesh = skinnedMesh.sharedMesh;
                mats = skinnedMesh.materials;
            }
            else
            {
                var meshRenderer = GetComponentInChildren(typeof(MeshRenderer)) as MeshRenderer;
                if (meshRenderer == null)
                {
                    Debug.LogWarning("霹雳回旋斩特效错误,武器未挂载");
                    return;
                }

                weapon = meshRenderer.gameObject;
                var meshFilter = weapon.GetComponent<MeshFilter>();
                if (meshFilter == null)
                {
                    Debug.LogWarning("霹雳回旋斩特效错误,武器" + weapon.name + "缺失MeshFilter组件");
                    return;
                }

                mesh = meshFilter.sharedMesh;
                mats = meshRenderer.materials;
            }

            // The weapon's world scale is captured here and applied to every ghost matrix in
            // CalculateTRS.
            modelSize = weapon.transform.lossyScale;
            if (mesh == null)
            {
                Debug.LogWarning("霹雳回旋斩特效错误,武器" + weapon.name + "缺失Mesh");
                return;
            }

            callBack = call;
            this.rid = rid;
            InitEffect(mesh, mats);
        }
        

        void OnDisable()
        {
            isStart = false;
            // Makes the first Update after the next Play run the motion at once instead of waiting
            // out the frame counter.
            curFrame = framePerUpdate;
            ResetPLXFRenderers();
        }

        void OnDestroy()
        {
            isStart = false;
            ResetPLXFRenderers();
            
        }

        void ResetPLXFRenderers()
        {
            if (PLXFRenderers == null)
            {
                return;
            }

            for (int i = 0; i < PLXFRenderers.Length; i++)
            {
                if (PLXFRenderers[i] != null)
                {
                    PLXFRenderers[i].ResetCommandBuffer(rid);
                }
            }
        }

        void InitData()
        {
            Vector3 eulerAngle = transform.eulerAngles;
            timer = 0;
            // Converts the current yaw to turns; a yaw of 90 gives 0.25, and then
            // startRevolutionPos, also in turns, is added.
            startValue = eulerAngle.y / 360;
            RevolutionPos = startValue + startRevolutionPos;
            startShadowValue = RevolutionPos;
        }

        private Vector3 modelSize;
        private bool isStart = false;


        private float curFrame;
        
        private float startShadowValue = 0;
        private float durationFactor;
        private float revolutionSpeedFactor;

        void Update()
        {
            if (!isStart)
            {
                return;
            }

            // The timer still advances on skipped frames, so the motion stays time-based and only
            // its sampling is throttled.
            if (curFrame >= framePerUpdate)
            {
                UpdateWeapon();
                UpdateShadowInfo();
                curFrame = 1;
            }
            else
            {
                curFrame++;
            }

            timer += Time.deltaTime;
        }


        void UpdateWeapon()
        {
            // When the run ends, the weapon stops moving and the callback runs once; isStart stays
            // true, so ghost updates go on.
            if (timer >= durationFactor)
            {
                if (callBack != null)
                {
                    callBack();
                    callBack = null;
                }
                return;
            }

            RevolutionPos = startShadowValue + timer * revolutionSpeedFactor;
            var angle = RevolutionPos * 360 * Mathf.Deg2Rad;
            // Degrees travelled since the start, wrapped into one self-spin period; with
            // RotateOnceInAngle 90 and 45 degrees travelled, value is 45 and the yaw becomes
            // startSelfRotation + 180 + 90.
            var value = (RevolutionPos - startValue - startRevolutionPos) * 360 % RotateOnceInAngle;
            rotateObject.transform.position = this.transform.position + new Vector3(
                radius * Mathf.Sin(angle) + center.x,
                center.y,
                radius * Mathf.Cos(angle) + center.z
            );
            rotateObject.transform.eulerAngles = new Vector3(0f, startSelfRotation + (value / RotateOnceInAngle) * 360f + 90f,
                90f);
        }

        void UpdateShadowInfo()
        {
            propertyList.propertyAlpha.Clear();
            propertyList.metrices.Clear();
            for (int i = 0; i < propertyInfo.Length; i++)
            {
                // Each ghost replays the weapon's path delayed by its delayTime and is live only
                // within its own window of durationFactor seconds.
                if (timer > propertyInfo[i].delayTime && timer < propertyInfo[i].delayTime + durationFactor)
                {
                    Matrix4x4 trs = CalculateTRS(startShadowValue + (timer - propertyInfo[i].delayTime) * revolutionSpeedFactor);

                    propertyList.metrices.Add(trs);
                    propertyList.propertyAlpha.Add(1 - propertyInfo[i].passAlpha);
                }
                else
                {
                    // An inactive ghost still gets an alpha entry but no matrix, so propertyAlpha
                    // has one entry per ghost while metrices holds only the live ones.
                    propertyList.propertyAlpha.Add(0);
                }
            }

            for (int i = 0; i < PLXFRenderers.Length; i++)
            {
                if (PLXFRenderers[i] != null)
                {
                    PLXFRenderers[i].UpdateCommandBuffer(rid, propertyList);
                }
            }
        }

        Matrix4x4 CalculateTRS(float revolutionPos)
        {
            var angle = revolutionPos * 360 * Mathf.Deg2Rad;
            var value = (revolutionPos - startValue - startRevolutionPos) * 360 % RotateOnceInAngle;

            Vector3 pos = this.transform.position + new Vector3(
                radius * Mathf.Sin(angle) + center.x,
                center.y,
                radius * Mathf.Cos(angle) + center.z
            );

            Vector3 rotation = new Vector3(0f, startSelfRotation + (value / RotateOnceInAngle) * 360f + 90f, 90f);

            Quaternion quaternion = Quaternion.Euler(rotation);

            // Same position and spin as UpdateWeapon, combined as translate, rotate, then the
            // captured weapon scale.
            return Matrix4x4.Translate(pos) * Matrix4x4.Rotate(quaternion) * Matrix4x4.Scale(modelSize);
        }

        void SetPos()
        {
            rx = radius * Mathf.Sin(curAngle);
            ry = radius * Mathf.Cos(curAngle);

            rotateObject.transform.position = this.transform.position + new Vector3(rx + center.x, center.y, ry + center.z);
            rotateObject.transform.localEulerAngles = new Vector3(0f, selfRotateAngle, 0f);
        }
    }
}
