// Stand-in for UnityEngine's Material and Renderer.material (the engine is not here; nothing is drawn): a
// material keeps only the render queue the code sets (SortedBehavior), and a renderer makes its own material
// the first time .material is read (a copy made by Instantiate makes its own).
namespace UnityEngine
{
    public partial class Material : Object
    {
        int m_RenderQueue = 2000;

        public int renderQueue { get { return m_RenderQueue; } set { m_RenderQueue = value; } }
    }

    public partial class Renderer
    {
        [System.NonSerialized] Material m_Material;

        public Material material
        {
            get { return m_Material ?? (m_Material = new Material()); }
            set { m_Material = value; }
        }
    }
}
