using UnityEngine;
using AlienGame.Audio;
using AlienGame.Minigames;
using AlienGame.Net;
using AlienGame.Weapons;

namespace AlienGame.Missions.Mars
{
    /// <summary>
    /// The rover: not beamable while its hotwire station is unsolved. Once solved, the clamps drop, the headlights come on and the
    /// host drives it along a polyline to the pickup pad; parked there it becomes beamable.
    /// </summary>
    public class MarsRover : MonoBehaviour
    {
        public MinigameStation hotwire;
        /// <summary>
        /// At least two points are needed. path[0] is only a reference height, since driving starts
        /// toward path[1].
        /// </summary>
        public Vector3[] path;             // world-space, last = parked pose
        public float speed = 3.2f, turnSpeed = 70f;
        public Rigidbody body;             // kinematic while the script drives it
        public BeamableProp prop;          // abduction only once it's parked
        public Light[] headlights;
        public Transform beacon;           // spins once it's live
        public Transform[] wheels;         // spins with the drive
        public GameObject[] clamps;

        public bool Parked { get; private set; }
        public bool Driving => started && !Parked;

        bool started;
        AudioSource motor;
        int target = 1;

        void Start()
        {
            SetBeamable(false);
            foreach (var lt in headlights) if (lt) lt.enabled = false;
        }

        void SetBeamable(bool on)
        {
            if (prop) prop.beamable = on;
            // Remote clients leave physics alone and take the host's pose. The body stays
            // kinematic while it isn't beamable.
            if (body && !Net.Net.IsRemoteClient) body.isKinematic = !on;
        }

        void Update()
        {
            if (Parked) return;
            if (!started)
            {
                // Every machine watches the station and starts lights, clamps and motor itself.
                // Only the host sends the toast.
                if (!hotwire || !hotwire.IsSolved) return;
                started = true;
                foreach (var lt in headlights) if (lt) lt.enabled = true;
                foreach (var c in clamps) if (c) c.SetActive(false);
                motor = MarsAudio.Loop(MarsAudio.Motor(), transform, 0.5f, true, 35f);
                AudioManager.PlayLocal("power_on", transform.position, 0.8f, 40f);
                if (Net.Net.IsServer) Toasts.All("Rover hotwired! It's rolling out to the pickup pad on autopilot...");
            }

            float dt = Time.deltaTime;
            if (beacon) beacon.Rotate(0, 360f * dt, 0, Space.Self);
            // Wheels spin at speed/0.45 radians per second whatever the actual motion. With speed
            // 3.2 that is about 407 degrees per second.
            foreach (var wheel in wheels) if (wheel) wheel.Rotate(speed / 0.45f * Mathf.Rad2Deg * dt, 0, 0, Space.Self);

            Vector3 end = path[path.Length - 1];
            if (Net.Net.IsRemoteClient) // the host drives it and the pose replicates; clients only notice the arrival
            {
                // Clients park within about 0.77 m of the final point.
                if ((transform.position - end).sqrMagnitude < 0.6f) Park();
                return;
            }

            Vector3 to = path[target] - transform.position; to.y = 0;
            // A waypoint counts as reached within 0.3 m horizontally. Advancing to the next one
            // uses up the frame.
            if (to.magnitude < 0.3f)
            {
                // The last waypoint snaps exactly onto the parked pose.
                if (target >= path.Length - 1) { transform.position = end; Park(); return; }
                target++;
                return;
            }
            var want = Quaternion.LookRotation(to);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, want, turnSpeed * dt);
            // Speed drops to 25% when facing away from the waypoint and rises to full when
            // aligned, which keeps turns tight.
            float align = Mathf.Clamp01(Vector3.Dot(transform.forward, to.normalized));
            Vector3 step = transform.forward * speed * Mathf.Lerp(0.25f, 1f, align) * dt;
            // This clamp stops the step from overshooting the waypoint.
            if (step.magnitude > to.magnitude) step = to;
            var pos = transform.position + step;
            pos.y = Mathf.Lerp(path[target - 1].y, path[target].y, 0.5f);
            // Height eases toward the waypoint's y at 1 m per second.
            transform.position = new Vector3(pos.x, Mathf.MoveTowards(transform.position.y, path[target].y, dt), pos.z);
        }

        void Park()
        {
            Parked = true;
            SetBeamable(true);
            // The motor loop is removed on parking. The lights and beacon object are left as they
            // are.
            if (motor) Destroy(motor.gameObject);
            AudioManager.PlayLocal("ui_hint", transform.position, 0.8f, 40f);
            if (Net.Net.IsServer) Toasts.All("The rover is parked on the pickup pad: beam it up!");
        }
    }
}
