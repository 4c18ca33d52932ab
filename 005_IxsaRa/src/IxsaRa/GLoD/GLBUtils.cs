namespace IxsaRa.GLoD
{
    /// <summary>
    /// glTF constants the GLB reader compares accessor fields with.
    /// </summary>
    public static class GLBUtils
    {
        /// <summary>
        /// accessor.componentType values of the glTF 2.0 specification.
        /// </summary>
        public static class ComponentType
        {
            public const int Byte = 5120;
            public const int UnsignedByte = 5121;
            public const int Short = 5122;
            public const int UnsignedShort = 5123;
            public const int UnsignedInt = 5125;
            public const int Float = 5126;
        }
    }
}
