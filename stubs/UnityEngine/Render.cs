// Stand-in for Unity's render types (Light, Animator, Renderer, LineRenderer, Material, Shader):
// nothing is drawn here; they hold what the code sets so it can run and be looked at.
namespace UnityEngine
{
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public class Light : Behaviour
    {
        public LightType type;
        public Color color;
        public float range;
        public float intensity;
        public LightShadows shadows;
    }

    public class Animator : Behaviour
    {
        public bool applyRootMotion;
        public AnimatorCullingMode cullingMode;
    }

    public class Shader : Object
    {
        /// <summary>Every shader name resolves here, since nothing is rendered.</summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Color color = Color.white;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; color = source.color; }
    }

    public class Renderer : Component
    {
        public Material sharedMaterial;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows = true;
        /// <summary>
        /// Reading material returns the shared material itself, while Unity's getter gives this
        /// renderer its own copy, so a change made through it here reaches every renderer that
        /// shares it.
        /// </summary>
        public Material material { get { return sharedMaterial; } set { sharedMaterial = value; } }
    }

    public class MeshRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_positions = new Vector3[0];
        public bool useWorldSpace;
        public float widthMultiplier;
        public int numCornerVertices;
        public Color startColor, endColor;

        public int positionCount
        {
            get { return m_positions.Length; }
            set { System.Array.Resize(ref m_positions, value); }
        }

        public void SetPositions(Vector3[] positions) { positions.CopyTo(m_positions, 0); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}
