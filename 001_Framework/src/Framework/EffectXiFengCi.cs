/*
 * Drives an instanced effect of totalCount pieces that start at random points on a disk of the
 * given radius and fly toward one pivot point on the local z axis. Each enable resets every
 * piece's state and writes the transform into the renderer's instance matrices. Each Update then
 * starts initPerFrame more pieces, moves the started ones, and rebuilds three parallel lists of
 * position, rotation and alpha. These lists go to EffectXiFengCiRender under this object's
 * instance id, and disabling or destroying the object removes that id from the shared buffer.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Framework
{
    public class EffectXiFengCi : MonoBehaviour
    {
        /// <summary>
        /// Per-frame lists handed to the renderer; Update clears them and refills each with exactly
        /// totalCount entries.
        /// </summary>
        public class XiFengCiProperty
        {
            public List<Vector4> propertyAngle;
            public List<float> propertyAlpha;
            public List<Vector4> propertyPos;

            public XiFengCiProperty()
            {
                propertyAngle = new List<Vector4>();
                propertyAlpha = new List<float>();
                propertyPos = new List<Vector4>();
            }
        }

        /// <summary>
        /// State kept for each piece between frames; angle is computed once, when the piece starts.
        /// </summary>
        [System.Serializable]
        public struct XiFengCiInspectorInfo
        {
            public Vector4 angle;
            public Vector3 pos;
            public bool isInited;
            public bool isFinished;
        }

        public float radius;
        public float angle;
        public float speed;
        public float clip;
        public Mesh mesh;
        public int totalCount;
        public int initPerFrame;
        public float startRotationY;
        public Vector3 size;
        public Texture texture;
        public Color TintColor;

        private Vector3 piovtPoint;
        private float timer;
        private int curFrame;

        private bool isStart;
        private int initIndex;
        private XiFengCiInspectorInfo[] propertyInfo;
        private EffectXiFengCiRender xifenci;
        // 传递到Shader中的合批信息
        private Matrix4x4[] matrix4X4s;
        private string effectId;

        private XiFengCiProperty xifengciProperty;
        private float randomRadius;
        private float randomAngle;
        private Vector3 normlizeVector;
        private Vector3 crossValue;
        private float tempAngle;


        public EffectXiFengCi()
        {
            radius = 2f;
            angle = 12f;
            speed = 20f;
            clip = 10f;
            size = Vector3.one;
            TintColor = Color.white;

            piovtPoint = Vector3.zero;

            effectId = "";
            xifengciProperty = new XiFengCiProperty();
        }

        private void Awake()
        {
            effectId = GetInstanceID().ToString();
            InitData();
        }

        private void InitData()
        {
            // The pivot is the apex of a cone whose base is the spawn disk and whose half-angle is
            // angle; with radius 2 and angle 12 degrees, z = 2 / tan(12°) ≈ 9.41.
            piovtPoint = new Vector3(0f, 0f, radius / Mathf.Tan(angle * Mathf.Deg2Rad));

            // 预留totalCount的空间
            propertyInfo = new XiFengCiInspectorInfo[totalCount];
            // 初始化合批矩阵
            matrix4X4s = new Matrix4x4[totalCount];
            xifenci = new EffectXiFengCiRender();
            xifenci.InitMesh(mesh, totalCount);
            xifenci.SetShareProPerperty(size, startRotationY, texture, TintColor, clip);
        }

        private void Update()
        {
            if (!isStart)
                return;

            xifengciProperty.propertyPos.Clear();
            xifengciProperty.propertyAngle.Clear();
            xifengciProperty.propertyAlpha.Clear();

            // Slots below curFrame * initPerFrame are active. With initPerFrame 5, frame 0
            // activates none and frame 1 activates slots 0 to 4, so pieces start in batches of
            // five per frame.
            for (int i = 0; i < propertyInfo.Length; i++)
            {
                // curFrame * initPerFrame代表了当前应该初始化的Index
                if (i < curFrame * initPerFrame)
                {
                    if (!propertyInfo[i].isInited)
                    {
                        // 未初始化时
                        randomRadius = Random.Range(0f, radius);
                        randomAngle = Random.Range(0f, Mathf.PI * 2f);

                        propertyInfo[i].pos = new Vector3(randomRadius * Mathf.Sin(randomAngle), randomRadius * Mathf.Cos(randomAngle), 0f);
                        propertyInfo[i].angle = LookAt(propertyInfo[i].pos, piovtPoint, new Vector3(0f, 0f, 1f));

                        xifengciProperty.propertyPos.Add(propertyInfo[i].pos);
                        xifengciProperty.propertyAngle.Add(propertyInfo[i].angle);
                        xifengciProperty.propertyAlpha.Add(0f);

                        propertyInfo[i].isInited = true;
                    }
                    else
                    {
                        if (!propertyInfo[i].isFinished)
                        {
                            // 初始化但还未达到目的地时
                            propertyInfo[i].pos = Vector3.MoveTowards(propertyInfo[i].pos, piovtPoint, speed * Time.deltaTime);
                            // MoveTowards lands exactly on the target once the remaining distance
                            // fits in one step, so this equality check works. Finished pieces keep
                            // reporting the pivot position with alpha 0.
                            if (propertyInfo[i].pos == piovtPoint)
                                propertyInfo[i].isFinished = true;
                        }

                        xifengciProperty.propertyPos.Add(propertyInfo[i].pos);
                        xifengciProperty.propertyAngle.Add(propertyInfo[i].angle);
                        xifengciProperty.propertyAlpha.Add(propertyInfo[i].isFinished ? 0f : 1f);
                    }
                }
                else
                {
                    // 未初始化的预留Index,发送一个0pos且透明的去渲染
                    xifengciProperty.propertyPos.Add(Vector4.zero);
                    // Inactive slots still take an entry, which keeps every list at totalCount;
                    // after OnEnable their angle is the default zero vector.
                    xifengciProperty.propertyAngle.Add(propertyInfo[i].angle);
                    xifengciProperty.propertyAlpha.Add(0f);
                }
            }

            xifenci.UpdateCommandBuffer(effectId, xifengciProperty);

            curFrame++;
            timer += Time.deltaTime;
        }

        /// <summary>
        /// Forms the half-angle values of a rotation by the angle between compareVector and the
        /// normalized direction to targetPos, about their normalized cross product, and packs the
        /// cosine term into x and the axis terms into y, z and w.
        /// </summary>
        private Vector4 LookAt(Vector3 startPos, Vector3 targetPos, Vector3 compareVector)
        {
            normlizeVector = (targetPos - startPos).normalized;
            crossValue = Vector3.Cross(normlizeVector, compareVector).normalized;
            tempAngle = Mathf.Acos(Vector3.Dot(compareVector, normlizeVector));

            return new Vector4(Mathf.Cos(tempAngle * 0.5f), Mathf.Sin(tempAngle * 0.5f) * crossValue.x, Mathf.Sin(tempAngle * 0.5f) * crossValue.y, Mathf.Sin(tempAngle * 0.5f) * crossValue.z);
        }

        private void OnDisable()
        {
            isStart = false;

            if(xifenci != null)
                xifenci.ResetCommandBuffer(effectId);
        }

        private void OnDestroy()
        {
            isStart = false;

            if (xifenci != null)
                xifenci.ResetCommandBuffer(effectId);
        }

        private void OnEnable()
        {
            // 1.每次Enable都重新开始，所以要将初始化的信息都reset了
            // 2.由于xifengci是自定义的render，所以我们无法通过修改它的Pos和Rotation来让它移动，我们用本身的xifenci的transform来驱动它
            //   XiFengCiRender的位置，即修改transform
            propertyInfo = new XiFengCiInspectorInfo[totalCount];

            timer = 0f;
            curFrame = 0;
            // The transform is read only here, so moving the object while it is enabled does not
            // move the pieces until the next enable. Unity runs Awake before OnEnable, so xifenci
            // already exists at this point.
            xifenci.InitPos(transform.localToWorldMatrix);

            isStart = true;
        }
    }
}
