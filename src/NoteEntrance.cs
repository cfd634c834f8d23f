using UnityEngine;

namespace HopSlash
{
    /// <summary>
    /// A short point light where a note drops into its lane. It rides along with the note at the
    /// travel speed and fades over the 0.34 s entry fall, then deactivates itself for reuse by
    /// StageRenderer.
    /// </summary>
    public sealed class NoteEntrance : MonoBehaviour
    {
        const float Duration = .34f, Peak = 3f;
        Light glow;
        float age, speed;

        public void Show(Vector3 point, Color color, float travelSpeed)
        {
            if (!glow)
            {
                glow = gameObject.AddComponent<Light>();
                glow.type = LightType.Point; glow.range = 4; glow.shadows = LightShadows.None;
            }
            transform.position = point;
            glow.color = color; glow.intensity = Peak;
            age = 0; speed = travelSpeed;
            gameObject.SetActive(true);
        }

        void Update()
        {
            age += Time.unscaledDeltaTime;
            // Notes approach the camera, which looks down +z.
            transform.position += Vector3.back * speed * Time.unscaledDeltaTime;
            float left = 1 - Mathf.Clamp01(age / Duration);
            glow.intensity = Peak * left * left;
            if (age >= Duration) gameObject.SetActive(false);
        }
    }
}
