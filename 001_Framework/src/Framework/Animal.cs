using UnityEngine;

namespace Framework
{
    /// <summary>
    /// 动物群中的一只: one member of an AnimalGroup's flock, added at runtime by the group. Every
    /// frame it steers by the group's settings: a random pull re-rolled every minCD..maxCD seconds,
    /// toward the centre of the friends within findFriendDis, away from friends closer than
    /// keepFriendDis, toward the friends' mean velocity, back to the group (keepCreaterWeightY
    /// above it) and, while the group's food is active, to the nearest food. Acceleration, speed
    /// and turning are capped by maxAcceleration, maxSpeed and maxTurnSpeed (degrees per second).
    /// </summary>
    public class Animal : MonoBehaviour
    {
        public AnimalGroup animalGroup;

        private Vector3 velocity;
        private Vector3 randomAcceleration;
        private float changeTimer;

        void Update()
        {
            AnimalGroup g = animalGroup;
            float dt = Time.deltaTime;
            Vector3 pos = transform.position;

            changeTimer -= dt;
            if (changeTimer <= 0)
            {
                changeTimer = Random.Range(g.minCD, g.maxCD);
                randomAcceleration = new Vector3(Random.Range(-1f, 1f), Random.Range(-1f, 1f), Random.Range(-1f, 1f)) * g.randWeight;
            }
            Vector3 acceleration = randomAcceleration;

            //朋友: centre, spacing and speed of the active neighbours
            Vector3 center = Vector3.zero;
            Vector3 friendsVelocity = Vector3.zero;
            Vector3 keepAway = Vector3.zero;
            int friends = 0;
            for (int i = 0; i < g.animalGroup.Count; i++)
            {
                Animal other = g.animalGroup[i];
                if (other == this || !other.gameObject.activeSelf)
                {
                    continue;
                }
                Vector3 offset = other.transform.position - pos;
                float distance = offset.magnitude;
                if (distance < g.findFriendDis)
                {
                    center += other.transform.position;
                    friendsVelocity += other.velocity;
                    friends++;
                }
                if (distance < g.keepFriendDis && distance > 0)
                {
                    // Stronger the closer the friend: at half keepFriendDis it pushes with 0.5.
                    keepAway -= offset / distance * (1 - distance / g.keepFriendDis);
                }
            }
            if (friends > 0)
            {
                acceleration += (center / friends - pos) * g.toFriendsCenterWeight;
                acceleration += (friendsVelocity / friends - velocity) * g.keepFriendSpeedWeight;
            }
            acceleration += keepAway * g.keepFriendDisWeight;

            //跟随目标
            acceleration += (g.transform.position + new Vector3(0, g.keepCreaterWeightY, 0) - pos) * g.keepCreaterWeight;

            //食物
            if (g.foodActive && g.foodTrans != null && g.foodTrans.Length > 0)
            {
                Vector3 food = g.foodTrans[0].transform.position;
                for (int i = 1; i < g.foodTrans.Length; i++)
                {
                    Vector3 p = g.foodTrans[i].transform.position;
                    if ((p - pos).sqrMagnitude < (food - pos).sqrMagnitude)
                    {
                        food = p;
                    }
                }
                acceleration += (food - pos).normalized * g.predationWeight;
            }

            acceleration = Clamp(acceleration, g.maxAcceleration);
            velocity = Clamp(velocity + acceleration * dt, g.maxSpeed);
            transform.position = pos + velocity * dt;

            if (velocity.sqrMagnitude > 0)
            {
                // Turns toward the heading by at most maxTurnSpeed * dt degrees this frame.
                Quaternion look = Quaternion.LookRotation(velocity);
                float angle = Quaternion.Angle(transform.rotation, look);
                if (angle > 0)
                {
                    transform.rotation = Quaternion.Slerp(transform.rotation, look, g.maxTurnSpeed * dt / angle);
                }
            }
        }

        private static Vector3 Clamp(Vector3 v, float max)
        {
            float length = v.magnitude;
            return length > max ? v * (max / length) : v;
        }
    }
}
