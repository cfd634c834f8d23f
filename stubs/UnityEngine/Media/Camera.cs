// Stand-in for Unity's Camera (not the real engine): the projection and view maths are real; cameras draw nothing.
using System;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public sealed class Camera : Behaviour
    {
        float m_Fov = 60f, m_Near = .3f, m_Far = 1000f;
        float m_Aspect = -1f;           // < 0: follows the pixel rect
        Matrix4x4? m_Projection, m_WorldToCamera;
        Rect m_Rect = new Rect(0f, 0f, 1f, 1f);

        public float fieldOfView { get => m_Fov; set => m_Fov = value; }
        public float nearClipPlane { get => m_Near; set => m_Near = value; }
        public float farClipPlane { get => m_Far; set => m_Far = value; }
        public float depth { get; set; } = -1f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.192f, .302f, .475f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>The normalised viewport rectangle (clamped to 0..1).</summary>
        public Rect rect
        {
            get => m_Rect;
            set
            {
                float xMin = Mathf.Clamp01(value.xMin), yMin = Mathf.Clamp01(value.yMin);
                m_Rect = Rect.MinMaxRect(xMin, yMin, Mathf.Clamp(value.xMax, xMin, 1f), Mathf.Clamp(value.yMax, yMin, 1f));
            }
        }

        int TargetWidth => targetTexture ? targetTexture.width : Screen.width;
        int TargetHeight => targetTexture ? targetTexture.height : Screen.height;
        Rect PixelRect => new Rect(m_Rect.x * TargetWidth, m_Rect.y * TargetHeight, m_Rect.width * TargetWidth, m_Rect.height * TargetHeight);

        /// <summary>Width over height; follows the viewport's pixel size until set.</summary>
        public float aspect
        {
            get
            {
                if (m_Aspect > 0f) return m_Aspect;
                Rect p = PixelRect;
                return p.height > 0f ? p.width / p.height : 1f;
            }
            set => m_Aspect = value;
        }
        public void ResetAspect() => m_Aspect = -1f;

        /// <summary>OpenGL-style perspective (clip z in [-1, 1]) from the fov, aspect and clip planes, unless one was set.</summary>
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? Matrix4x4.Perspective(m_Fov, aspect, m_Near, m_Far);
            set => m_Projection = value;
        }

        /// <summary>World to camera space: the camera looks down its -z axis (the transform's forward is flipped), scale ignored.</summary>
        public Matrix4x4 worldToCameraMatrix
        {
            get
            {
                if (m_WorldToCamera.HasValue) return m_WorldToCamera.Value;
                Matrix4x4 cameraToWorld = Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f));
                return cameraToWorld.inverse;
            }
            set => m_WorldToCamera = value;
        }
        Matrix4x4 CameraToWorld => worldToCameraMatrix.inverse;

        // ---- point conversions ----
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * .5f, (clip.y / w + 1f) * .5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect p = PixelRect;
            return new Vector3(p.x + v.x * p.width, p.y + v.y * p.height, v.z);
        }

        Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect p = PixelRect;
            return new Vector3((position.x - p.x) / p.width, (position.y - p.y) / p.height, position.z);
        }

        /// <summary>The world point on the viewport position's line of sight at z units in front of the camera.</summary>
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector3 view = ViewPointAtDepth(position.x, position.y, position.z);
            return CameraToWorld.MultiplyPoint3x4(view);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));

        public Ray ViewportPointToRay(Vector3 pos)
        {
            Vector3 near = ViewPointAtDepth(pos.x, pos.y, m_Near), far = ViewPointAtDepth(pos.x, pos.y, m_Far);
            Matrix4x4 toWorld = CameraToWorld;
            Vector3 origin = toWorld.MultiplyPoint3x4(near);
            return new Ray(origin, toWorld.MultiplyPoint3x4(far) - origin);
        }

        /// <summary>Camera-space point on the line through the near and far clip-plane points of a viewport position, where its
        /// depth (-z) is <paramref name="depth"/>; works for perspective, orthographic and oblique projections.</summary>
        Vector3 ViewPointAtDepth(float vx, float vy, float depth)
        {
            Matrix4x4 inverse = projectionMatrix.inverse;
            float nx = vx * 2f - 1f, ny = vy * 2f - 1f;
            Vector4 a = inverse * new Vector4(nx, ny, -1f, 1f), b = inverse * new Vector4(nx, ny, 1f, 1f);
            Vector3 pa = new Vector3(a.x, a.y, a.z) / a.w, pb = new Vector3(b.x, b.y, b.z) / b.w;
            float da = -pa.z, db = -pb.z;
            float t = Math.Abs(db - da) < 1e-12f ? 0f : (depth - da) / (db - da);
            return pa + (pb - pa) * t;
        }

        /// <summary>The projection with its near plane replaced by clipPlane (camera space), keeping the far plane's reach
        /// (oblique near-plane clipping).</summary>
        public Matrix4x4 CalculateObliqueMatrix(Vector4 clipPlane)
        {
            Matrix4x4 projection = projectionMatrix;
            Vector4 q = projection.inverse * new Vector4(Math.Sign(clipPlane.x), Math.Sign(clipPlane.y), 1f, 1f);
            Vector4 c = clipPlane * (2f / Vector4.Dot(clipPlane, q));
            projection[2, 0] = c.x - projection[3, 0];
            projection[2, 1] = c.y - projection[3, 1];
            projection[2, 2] = c.z - projection[3, 2];
            projection[2, 3] = c.w - projection[3, 3];
            return projection;
        }

        /// <summary>Copies the other camera's settings and its transform.</summary>
        public void CopyFrom(Camera other)
        {
            if (other is null) throw new ArgumentNullException(nameof(other));
            m_Fov = other.m_Fov; m_Near = other.m_Near; m_Far = other.m_Far;
            m_Aspect = other.m_Aspect; m_Projection = other.m_Projection;
            m_WorldToCamera = other.m_WorldToCamera; m_Rect = other.m_Rect;
            depth = other.depth; cullingMask = other.cullingMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA; useOcclusionCulling = other.useOcclusionCulling;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            transform.localScale = other.transform.localScale;
        }
    }
}
