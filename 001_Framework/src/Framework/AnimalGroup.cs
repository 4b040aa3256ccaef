/*
 * Spawns a flock of randomly placed, scaled and rotated animal instances under this object and
 * runs them on a repeating timer. Each cycle the animals are shown and faded in through material
 * alpha, hidden after disappearEndTime, and shown again once duration passes, unless isHide is
 * set. Start registers the group with AnimalManager, which can toggle or hide every registered
 * group, and OnDestroy unregisters it. With followFriend on, the group snaps to the main player's
 * position plus heightOffset at the start of each cycle.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Framework
{
	public class AnimalGroup : MonoBehaviour
	{
		/// <summary>
		/// Set once the fade reaches full alpha, so later frames skip the material writes until the
		/// next cycle clears it.
		/// </summary>
		private bool fadeEnd = false;

		/// <summary>
		/// Seconds since the current cycle began; zero marks a fresh cycle, which Update uses to
		/// re-snap to the player.
		/// </summary>
		private float timer = 0;
		[SerializeField]
		public float duration = 0;

		[HideInInspector]
		public bool foodActive;
		[SerializeField] public float heightOffset;
		[SerializeField] public float disappearStartTime = 0;
		[SerializeField] public float disappearEndTime = 0;
		/// <summary>
		/// 动物头数目
		/// </summary>
		[SerializeField]
		public int animalCount;
		[SerializeField]
		public GameObject[] animalPrefab;
		[SerializeField]
		public Vector2 randomScale;
		[SerializeField]
		public bool isResetPos;
		/// <summary>
		/// XZ轴的活动范围
		/// </summary>
		[SerializeField]
		public float rangeXZ;
		/// <summary>
		/// Y轴活动范围
		/// </summary>
		[SerializeField]
		public float rangeY;
		/// <summary>
		/// 最大移动速度
		/// </summary>
		[SerializeField]
		public float maxSpeed;


		[SerializeField]
		public float maxTurnSpeed;
		/// <summary>
		/// 最大加速度
		/// </summary>
		[SerializeField]
		public float maxAcceleration;
		/// <summary>
		/// 随机速度的最大权重
		/// </summary>
		[SerializeField]
		public float randWeight;
		/// <summary>
		/// 改变加速度的最小时间
		/// </summary>
		[SerializeField]
		public float minCD;
		/// <summary>
		/// 改变加速度的最大时间
		/// </summary>
		[SerializeField]
		public float maxCD;

		/// <summary>
		/// 朋友的影响范围
		/// </summary>
		[SerializeField]
		public float findFriendDis;
		/// <summary>
		/// 朋友群体中点吸引力权重
		/// </summary>
		[SerializeField]
		public float toFriendsCenterWeight;
		/// <summary>
		/// 保持朋友距离的影响范围
		/// </summary>
		[SerializeField]
		public float keepFriendDis;
		/// <summary>
		/// 保持朋友距离的理想距离
		/// </summary>
		[SerializeField]
		public float keepFriendDisWeight;
		/// <summary>
		/// 保持朋友速度权重
		/// </summary>
		[SerializeField]
		public float keepFriendSpeedWeight;
		/// <summary>
		/// 跟随目标的权重
		/// </summary>
		[SerializeField]
		public float keepCreaterWeight;
		/// <summary>
		/// 跟随目标的高度
		/// </summary>
		[SerializeField]
		public float keepCreaterWeightY;
		/// <summary>
		/// 食物
		/// </summary>
		[SerializeField]
		public GameObject[] foodTrans;
		/// <summary>
		/// 食物的权重
		/// </summary>
		[SerializeField]
		public float predationWeight;
		/// <summary>
		/// 寻找目标的tag
		/// </summary>
		[HideInInspector]
		public string enemyTag;
		/// <summary>
		/// 逃离角色的距离
		/// </summary>
		[HideInInspector]
		public float escapeDis;
		/// <summary>
		/// 逃离角色的权重
		/// </summary>
		[HideInInspector]
		public float escapeWeight;
		/// <summary>
		/// 是否跟随主角
		/// </summary>
		[SerializeField]
		public bool followFriend;

		[SerializeField]
		public bool fadeIn = true;

		[SerializeField]
		public float fadeTime = 1f;
	    
	    [SerializeField]
	    public bool isHide;


		[HideInInspector]
		public List<Animal> animalGroup;

		/// <summary>
		/// Player position from the previous frame. While it is Vector3.zero, the group snaps on
		/// the first frame the player is away from the origin; after that only the cycle start
		/// snaps.
		/// </summary>
		Vector3 lastPos = Vector3.zero;

	    /// <summary>
	    /// Wraps isHide, which AnimalManager also writes directly; while true, the end-of-cycle
	    /// reactivation is skipped.
	    /// </summary>
	    public bool IsHide
	    {
	        get
	        {
	            return isHide;
	        }

	        set
	        {
	            isHide = value;
	        }
	    }
	    // Use this for initialization
	    void Start() 
	    {
	        AnimalManager.AddAnimalGroup(this);
	        // Applies the manager's current default so groups started after SetAnimalGroupState
	        // match the others; while inactive, Update does not run.
	        this.gameObject.SetActive(AnimalManager.groupActive);
	        timer = 0;
			foodActive = false;
			animalGroup = new List<Animal>();
			for (int i = 0; i < animalCount; i++)
			{
				int index = UnityEngine.Random.Range(0, animalPrefab.Length);
				float scale = UnityEngine.Random.Range(randomScale.x, randomScale.y);
				GameObject prefab = animalPrefab[index];
				// Each animal starts in a box around the group: for example, rangeXZ 5 and rangeY
				// 1 give x and z offsets in [-5,5] and a y offset in [-1,1].
				Vector3 initalPosion = transform.position;
				float randomPosX = UnityEngine.Random.Range(-rangeXZ, rangeXZ);
				float randomPosY = UnityEngine.Random.Range(-rangeY, rangeY);
				float randomPosZ = UnityEngine.Random.Range(-rangeXZ, rangeXZ);
				

				Vector3 randomPostion = initalPosion + new Vector3(randomPosX, randomPosY, randomPosZ);
				Quaternion quaternion = UnityEngine.Random.rotation;
				Animal animal = GameObject.Instantiate(prefab, randomPostion, quaternion).AddComponent<Animal>();
				animal.transform.SetParent(transform);
				animal.transform.localScale = new Vector3(scale,scale,scale);
				animal.animalGroup = this;
				animal.gameObject.SetActive(true);
				animalGroup.Add(animal);
			}
			// 设置材质
			if (fadeIn)
			{
				for (int i = 0; i < animalGroup.Count; i++)
				{
					// Reading .material gives each renderer its own material copy, which OnDestroy
					// later destroys; _Cull is set on that copy.
					animalGroup[i].GetComponentInChildren<SkinnedMeshRenderer>().material.SetFloat("_Cull", 0f);
				}
			}		
		}

		// Update is called once per frame
		void Update()
		{
			// Without food targets or a duration the timer never advances, so the group stays in
			// its spawn state.
			if (foodTrans == null || foodTrans.Length == 0)
			{
				return;
			}
			if(duration == 0)
			{
				return;
			}
			if (followFriend)
			{
				if (CSMainPlayerAction.Instance == null)
				{
					return;
				}
				Transform _playerTrans = CSMainPlayerAction.Instance.mainPlayerTrans;
				if (_playerTrans == null)
				{
					return;
				}

				// timer is zero on the first frame and on the frame after each reset, because the
				// reset branch returns before incrementing.
				if (timer == 0)
				{
					transform.position = _playerTrans.position + new Vector3(0, heightOffset, 0);
				}

				if (lastPos == Vector3.zero)
				{
					if (_playerTrans.position != Vector3.zero)
					{
						transform.position = _playerTrans.position + new Vector3(0, heightOffset, 0);
					}
				}

				lastPos = _playerTrans.position;
			}

			// Once timer is past both disappear times, these two blocks fire every frame:
			// foodActive flips true then false, and the animals are deactivated (and re-randomized
			// if isResetPos) each frame until the cycle resets.
			if (timer > disappearStartTime && !foodActive)
			{
				foodActive = true;
			}

			if (timer >disappearEndTime && foodActive)
			{
				foodActive = false;
				for (int i = 0; i < animalGroup.Count; i++)
				{
	                animalGroup[i].gameObject.SetActive(false);
	                if (isResetPos)
	                {
	                    Transform animal = animalGroup[i].transform;
	                    Vector3 initalPosion = transform.position;
	                    float randomPosX = UnityEngine.Random.Range(-rangeXZ, rangeXZ);
	                    float randomPosY = UnityEngine.Random.Range(-rangeY, rangeY);
	                    float randomPosZ = UnityEngine.Random.Range(-rangeXZ, rangeXZ);

	                    animal.position = initalPosion + new Vector3(randomPosX, randomPosY, randomPosZ);
	                    animalGroup[i].transform.rotation = UnityEngine.Random.rotation;
	                }
				}
			}

			// End of cycle: with duration 10, the frame after timer exceeds 10 resets it to 0,
			// reactivates all animals and restarts the fade from alpha 0. While isHide is set this
			// is skipped and timer keeps growing.
			if (timer > duration && !isHide)
			{
				timer = 0;
				for (int i = 0; i < animalGroup.Count; i++)
				{
					animalGroup[i].gameObject.SetActive(true);
					if (fadeIn)
					{
						SetMaterialAphal(animalGroup[i].gameObject, 0f);
						fadeEnd = false;
					}
				}
				return;
			}

			timer += Time.deltaTime;

		    if (fadeIn)
			{
				// After fadeTime, one final frame writes alpha 1 and sets fadeEnd; later frames
				// return early.
				if (timer > fadeTime)
				{
					if (fadeEnd) return;
					fadeEnd = true;
				}
				// Alpha ramps linearly: fadeTime 2 and timer 0.5 give 0.25, reaching 1 at timer 2.
				float vaule = Mathf.Min(timer / fadeTime, 1.0f);

				for (int i = 0; i < animalGroup.Count; i++)
				{
					SetMaterialAphal(animalGroup[i].gameObject, vaule);
				}
			}
		}

		/// <summary>
		/// Changes only alpha, keeping RGB, on the first SkinnedMeshRenderer material found under
		/// obj.
		/// </summary>
		void SetMaterialAphal(GameObject obj, float vaule)
		{
			Material mat = obj.GetComponentInChildren<SkinnedMeshRenderer>().material;
			Color color = mat.color;
			mat.color = new Color(color.r, color.g, color.b, vaule);
		}
	    private void OnDestroy()
	    {
	        AnimalManager.RemoveAnimalGroup(this);
	        // The per-animal material copies exist only when fadeIn is set, hence the same guard;
	        // Unity does not free them with the object.
	        if (fadeIn && animalGroup != null)
	            foreach (Animal animal in animalGroup)
	                Destroy(animal.GetComponentInChildren<SkinnedMeshRenderer>().material);
	    }
	}
}
