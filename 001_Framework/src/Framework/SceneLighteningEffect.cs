/*
 * Flashes one randomly chosen lightning object near the main player at random intervals. Update
 * does nothing until CSMainPlayerAction.Instance has a player transform and randomObject is
 * non-empty. It then picks a wait from randomTime. Once the timer passes it, Update activates a
 * random entry and moves this transform to the player plus a random XZ offset from randomPos.
 * After existTime it hides the entry and starts a new wait. Instance points at this component from
 * Start until it is destroyed.
 */
using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 场景闪电效果
    /// </summary>
    public class SceneLighteningEffect : MonoBehaviour
    {
        public static SceneLighteningEffect Instance;

        /// <summary>
        /// 闪电随机出现间隔
        /// </summary>
        public Vector2 randomTime = new Vector2( 3, 5 );
        private float timer;
        /// <summary>
        /// 闪电随机时间
        /// </summary>
        private float randomAppearTime;
        /// <summary>
        /// 闪电随机范围(x y为x轴(左右)的随机 z w为z轴(上下)的随机)
        /// </summary>
        public Vector4 randomPos = new Vector4( -5, 5, -5, 5 );
        /// <summary>
        /// 特效出现的时间
        /// </summary>
        public float existTime = 0.2f;

        private bool showEffect;
        private int randomIndex;
        private Vector3 lightenPos = Vector3.zero;

        //要绑定的闪电组
        [HideInInspector]
        public Transform detectorTrans;
        public GameObject[] randomObject;


        // Use this for initialization
        void Start()
        {
            Instance = this;
        }

        // Update is called once per frame
        void Update()
        {

            if( CSMainPlayerAction.Instance == null )
            {
                return;
            }
            Transform playerTrans = CSMainPlayerAction.Instance.mainPlayerTrans;
            if( playerTrans == null )
            {
                return;
            }

            if( randomObject == null || randomObject.Length == 0 )
            {
                return;
            }

            //设置闪电的随机时间
            if( randomAppearTime == 0 )
            {
                // Zero marks that no wait is chosen yet. Example with randomTime (3, 5) and
                // existTime 0.2: a wait of 4.2 shows the flash once the timer reaches 4.2 and
                // hides it at 4.4.
                randomAppearTime = UnityEngine.Random.Range( randomTime.x, randomTime.y );
                timer = 0;
            }

            if( timer >= randomAppearTime )
            {
                if( !showEffect )
                {
                    //设置闪电的随机位置
                    randomIndex = UnityEngine.Random.Range( 0, randomObject.Length );
                    randomObject[randomIndex].SetActive( true );
                    float randomPosX = UnityEngine.Random.Range( randomPos.x, randomPos.y );
                    float randomPosZ = UnityEngine.Random.Range( randomPos.z, randomPos.w );
                    lightenPos = new Vector3( randomPosX, 0, randomPosZ );
                    // The position is set only once per flash, so the flash does not follow the
                    // player while shown.
                    transform.position = playerTrans.position + lightenPos;
                    showEffect = true;
                }

                if( timer >= randomAppearTime + existTime )
                {
                    randomObject[randomIndex].SetActive( false );
                    randomAppearTime = 0;
                    showEffect = false;
                }
            }

            // The timer advances after the checks, so a threshold crossed this frame takes effect
            // on the next frame.
            timer += Time.deltaTime;
        }


        void OnDestroy()
        {
            // Hides whichever object was last chosen; the bound check covers an array shortened
            // since then.
            if( randomIndex < randomObject.Length )
            {
                randomObject[randomIndex].SetActive( false );
            }
            if( Instance == this )
                Instance = null;
            randomIndex = 0;
            showEffect = false;
            timer = 0;
            randomAppearTime = 0;

        }


    }
}
