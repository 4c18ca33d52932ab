// Stand-in for UnityEngine.Rendering.SubMeshDescriptor (Unity engine): an index range of a mesh.
namespace UnityEngine.Rendering
{
    public struct SubMeshDescriptor
    {
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public Bounds bounds { get; set; }

        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles)
        {
            this.indexStart = indexStart;
            this.indexCount = indexCount;
            this.topology = topology;
            baseVertex = 0;
            bounds = default;
        }
    }
}
