/*
 * Fades a note's arrow, dot and halo renderers together through one shared
 * `MaterialPropertyBlock`. `Initialize` must run before `Apply`, because it creates the block and
 * assigns the renderers.
 */
using UnityEngine;

namespace HopSlash
{
    public sealed class NoteDirectionVisibility : MonoBehaviour
    {
        /// <summary>
        /// Starting at -1 keeps the equality check from skipping the first `Apply(1f)` in
        /// `Initialize`.
        /// </summary>
        public float Opacity { get; private set; } = -1f;
        static readonly int Visibility = Shader.PropertyToID("_MarkerVisibility");
        Renderer arrow, dot, halo;
        MaterialPropertyBlock properties;

        public void Initialize(Renderer a, Renderer d, Renderer h)
        {
            arrow = a;
            dot = d;
            halo = h;
            properties = new MaterialPropertyBlock();
            Apply(1f);
        }

        public void Apply(float value)
        {
            value = Mathf.Clamp01(value);
            if (value == Opacity) return;
            Opacity = value;
            // At full opacity the block isn't used, so it is only written below 1.
            if (value < 1f) properties.SetFloat(Visibility, value);
            Set(arrow, value);
            Set(dot, value);
            Set(halo, value);
        }

        void Set(Renderer target, float value)
        {
            // At 1 the block is cleared so the material's own value applies. At 0 the renderer is
            // switched off instead of being drawn invisibly.
            target.SetPropertyBlock(value == 1f ? null : properties);
            target.enabled = value > 0f;
        }
    }
}
