using AlienGame.Core;
using UnityEngine;

namespace AlienGame.Tutorial
{
    /// <summary>
    /// The blue holodeck waypoint: a bobbing, spinning beacon with a label over where the current
    /// step happens. The director moves it and sets its label.
    /// </summary>
    public class TutorialMarker : MonoBehaviour
    {
        public string label = "";

        Transform beacon;
        TextMesh text;

        void Start()
        {
            beacon = GameObject.CreatePrimitive(PrimitiveType.Cube).transform;
            beacon.name = "Beacon";
            MaterialLibrary.SafeDestroy(beacon.GetComponent<Collider>());
            beacon.SetParent(transform, false);
            beacon.localScale = new Vector3(0.35f, 0.35f, 0.35f);
            beacon.gameObject.layer = 13; // Beams
            var mat = MaterialLibrary.BeamInstance(new Color(0.4f, 1.2f, 2.4f, 0.85f), 6f, 1.2f, 1.2f);
            mat.SetFloat("_VerticalFade", 0f);
            beacon.GetComponent<Renderer>().sharedMaterial = mat;

            var tag = new GameObject("Label");
            tag.transform.SetParent(transform, false);
            tag.transform.localPosition = Vector3.up * 2.6f;
            text = tag.AddComponent<TextMesh>();
            text.anchor = TextAnchor.MiddleCenter;
            text.alignment = TextAlignment.Center;
            text.characterSize = 0.05f;
            text.fontSize = 64;
            text.color = new Color(0.45f, 0.85f, 1f);
        }

        void Update()
        {
            if (!beacon) return;
            // Bobs 0.25 m about 1.8 m up and turns 90° a second.
            beacon.localPosition = Vector3.up * (1.8f + Mathf.Sin(Time.time * 2.5f) * 0.25f);
            beacon.localRotation = Quaternion.Euler(45f, Time.time * 90f, 45f);
            text.text = label;
            // The label faces the camera so it reads from anywhere.
            var cam = Camera.main;
            if (cam) text.transform.rotation = Quaternion.LookRotation(text.transform.position - cam.transform.position);
        }
    }
}
