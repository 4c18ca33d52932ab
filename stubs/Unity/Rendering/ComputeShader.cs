// Stand-in for UnityEngine.ComputeShader (Unity engine): holds the values bound to it; Dispatch is recorded in StandIn.RenderLog, nothing runs.
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public partial class ComputeShader : Object
    {
        readonly List<string> kernels = new List<string>();
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        // The shader source is not in the repository: each kernel name asked for gets the next index.
        public int FindKernel(string name)
        {
            if (!kernels.Contains(name)) kernels.Add(name);
            return kernels.IndexOf(name);
        }

        // Kernel-bound values are keyed "<kernel>/<name>", global ones by name.
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => values[kernelIndex + "/" + name] = buffer;
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => values[kernelIndex + "/" + name] = buffer;
        public void SetTexture(int kernelIndex, string name, Texture texture) => values[kernelIndex + "/" + name] = texture;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetInts(string name, params int[] values) => this.values[name] = (int[])values.Clone();
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetMatrixArray(string name, Matrix4x4[] values) => this.values[name] = (Matrix4x4[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => this.values[name] = (Vector4[])values.Clone();

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
            RenderLog.dispatches.Add(new RenderLog.Dispatch { shader = this, kernel = kernelIndex, x = threadGroupsX, y = threadGroupsY, z = threadGroupsZ, bindings = new Dictionary<string, object>(values) });
        }
    }
}
