/*
 * Draws a small grid mesh for a terrain click effect and animates its material over a fixed time.
 * InitEffect rebuilds the mesh as 4 by 4 vertices forming 3 by 3 cells. It passes the map cell
 * (cx, cy) and the tile map size to the material and resets the timer, which restarts the
 * animation. SetClickTerrainProperty supplies the height map and offset. Each frame until the
 * timer passes duration, every entry in terrinClickActions writes its curve's value to its
 * material property.
 */
using UnityEngine;

namespace Framework
{
    public class ScreenTerrrinEffect : MonoBehaviour
    {
        float halfLength = 1.5f;

        private MeshFilter _meshFilter;

        private MeshRenderer _meshRenderer;

        public Material material;

        private float timer;

        /// <summary>
        /// 特效播放持续时间
        /// </summary>
        public float duration = 1f;

        //不同属性特效播放时间不同，需单独配置参数
        public TerrinClickAction[] terrinClickActions;

        //顶点数组缓存
        System.Collections.Generic.List<Vector3> verticesTemp = new System.Collections.Generic.List<Vector3>();

        System.Collections.Generic.List<Vector2> uvs = new System.Collections.Generic.List<Vector2>();

        private MeshFilter meshFilter
        {
            get
            {
                if( _meshFilter == null )
                {
                    _meshFilter = GetComponent<MeshFilter>();
                    return _meshFilter;
                }
                return _meshFilter;
            }
        }

        private MeshRenderer meshRenderer
        {
            get
            {
                if( _meshRenderer == null )
                {
                    _meshRenderer = GetComponent<MeshRenderer>();
                    return _meshRenderer;
                }
                return _meshRenderer;
            }
        }

        /// <summary>
        /// 缓存当前属性值
        /// </summary>
        private float propertyValue;

        public void SetClickTerrainProperty(Texture2D heightMap, float mapOffset)
        {
            if( material == null )
            {
                return;
            }

            material.SetTexture( "_HeightMap", heightMap );
            material.SetFloat( "_MapOffset", mapOffset );
        }

        /// <summary>
        /// 切换场景时候需要初始化
        /// </summary>
        public void InitEffect(int cx, int cy, Vector3 centerPos)
        {
            timer = 0;
            verticesTemp.Clear();
            uvs.Clear();

            var mapCoord = new Vector2Int( cx, cy );

            // Reuses the filter's mesh when it has one, so its vertices, UVs and triangles are
            // overwritten below.
            var mesh = meshFilter.mesh == null ? new Mesh() : meshFilter.mesh;
            //顶点数组
            Vector3 vertex = new Vector3( mapCoord.x, 0, mapCoord.y );

            // i runs along z and j along x, giving vertex index i * 4 + j at (j - 1, 0, i - 1).
            // The grid therefore spans -1 to 2 on both axes, with UVs from 0 to 1. Example: i = 1,
            // j = 2 gives index 6 at (1, 0, 0) with UV (0.67, 0.33).
            for( var i = 0; i <= 3; i++ )
            {
                for( var j = 0; j <= 3; j++ )
                {
                    //第一个为00点
                    vertex = new Vector3( j - 1, 0, i - 1 );
                    verticesTemp.Add( vertex );
                    uvs.Add( new Vector2( (float)( j ) / 3, (float)( i ) / 3 ) );
                }
            }

            material.SetVector( "_Offset", new Vector4( mapCoord.x, mapCoord.y, 0, 0 ) );
            material.SetVector( "_MapSize", new Vector4( SceneTileData.instance.width, SceneTileData.instance.height, 4.1f, 0.11f ) );
            // Vertices are set before triangles because triangle indices are checked against the
            // current vertex count.
            mesh.vertices = verticesTemp.ToArray();
            mesh.uv = uvs.ToArray();

            //4*4顶点共16  x、y9个格子
            int[] triangals = new int[54];
            var index = 0;
            for( int j = 0; j < 3; j++ )
            {
                for( int k = 0; k < 3; k++ )
                {
                    // i is the lower-left vertex of the cell in row j, column k. The triangles (i,
                    // i+4, i+5) and (i+5, i+1, i) are clockwise seen from above, which Unity
                    // treats as front-facing. Example: j = 0, k = 0 gives 0, 4, 5 and 5, 1, 0.
                    int i = ( j * 4 ) + k;
                    triangals[index] = i;
                    triangals[index + 1] = i + 4;
                    triangals[index + 2] = i + 5;
                    triangals[index + 3] = i + 5;
                    triangals[index + 4] = i + 1;
                    triangals[index + 5] = i;

                    index += 6;
                }
            }

            mesh.triangles = triangals;
            meshRenderer.material = material;
            meshFilter.mesh = mesh;
        }

        private void Update()
        {
            if( terrinClickActions == null )
            {
                return;
            }

            if( material == null )
            {
                return;
            }

            // After duration the material keeps its last values. The final evaluated time can be
            // slightly over 1 because the timer is advanced before evaluating.
            if( timer > duration )
            {
                return;
            }
            timer += Time.deltaTime;

            for( int i = 0; i < terrinClickActions.Length; i++ )
            {
                //获取 AnimationCurve 当前属性值限定在0-1
                propertyValue = Mathf.Clamp( terrinClickActions[i].curve.Evaluate( timer / duration ), 0, 1 );
                material.SetFloat( terrinClickActions[i].propertyName, propertyValue );
            }
        }
    }
}
