// Stand-in for the host SDK (VideoOS.Platform): the kinds of items of the site.
using System;

namespace VideoOS.Platform
{
    /// <summary>
    /// Ids of the item kinds.
    /// </summary>
    public static partial class Kind
    {
        /// <summary>
        /// These ids differ from the SDK's kind ids, so real saved ids match none here.
        /// </summary>
        public static readonly Guid Server = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0001");
        public static readonly Guid Hardware = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0002");
        public static readonly Guid Camera = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0003");
        public static readonly Guid Metadata = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0004");
        public static readonly Guid Microphone = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0005");
        public static readonly Guid Speaker = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0006");
        public static readonly Guid Storage = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0007");
        public static readonly Guid View = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0008");
        public static readonly Guid Window = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a0009");
        public static readonly Guid Folder = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a000a");
        public static readonly Guid Local = new Guid("7c3a3c1e-0f49-4d47-9f4c-1b6b2f0a000b");
    }
}
