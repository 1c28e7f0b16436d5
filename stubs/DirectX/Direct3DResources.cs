// Stand-in for Managed DirectX 9 (Microsoft.DirectX.Direct3D): vertex and index buffers, vertex
// declarations and the Resource base. Buffers really hold what is written through Lock/Unlock:
// their contents are kept as bytes, a typed Lock hands out an array of the vertex type that
// Unlock copies back, and a stream Lock hands out a GraphicsStream over the bytes themselves.
using System;
using System.Runtime.InteropServices;

namespace Microsoft.DirectX.Direct3D
{
    /// <summary>Base of the device resources: they belong to a device and can be disposed.</summary>
    public abstract class Resource : IDisposable
    {
        private bool disposed;

        internal Resource(Device device)
        {
            if (device == null) throw new ArgumentNullException("device");
        }

        public bool Disposed { get { return disposed; } }

        public void Dispose()
        {
            disposed = true;
        }
    }

    /// <summary>Byte storage shared by vertex and index buffers.</summary>
    internal sealed class BufferStorage
    {
        internal readonly byte[] Bytes;
        internal readonly Type ElementType;
        internal readonly int Stride;
        private Array lockedArray;
        private int lockedOffset;

        internal BufferStorage(Type elementType, int count)
        {
            if (elementType == null) throw new ArgumentNullException("typeVertexType");
            if (count <= 0) throw new InvalidCallException("A buffer needs at least one element.");
            ElementType = elementType;
            Stride = Marshal.SizeOf(elementType);
            Bytes = new byte[checked(Stride * count)];
        }

        /// <summary>An array of the element type holding the elements from offset on; Unlock
        /// writes it back.</summary>
        internal Array LockArray(int offsetToLock)
        {
            if (offsetToLock < 0 || offsetToLock > Bytes.Length)
                throw new InvalidCallException("Lock offset " + offsetToLock + " is outside the buffer.");
            int count = (Bytes.Length - offsetToLock) / Stride;
            Array array = Array.CreateInstance(ElementType, count);
            CopyBytes(array, offsetToLock, false);
            lockedArray = array;
            lockedOffset = offsetToLock;
            return array;
        }

        /// <summary>A stream over sizeToLock bytes from offset (0 meaning up to the end); what is
        /// written to it lands in the buffer at once.</summary>
        internal GraphicsStream LockStream(int offsetToLock, int sizeToLock)
        {
            if (offsetToLock < 0 || offsetToLock > Bytes.Length || sizeToLock < 0 || offsetToLock + sizeToLock > Bytes.Length)
                throw new InvalidCallException("Lock range " + offsetToLock + "+" + sizeToLock + " is outside the buffer.");
            int size = sizeToLock == 0 ? Bytes.Length - offsetToLock : sizeToLock;
            return new GraphicsStream(Bytes, offsetToLock, size);
        }

        internal void Unlock()
        {
            if (lockedArray != null)
            {
                CopyBytes(lockedArray, lockedOffset, true);
                lockedArray = null;
            }
        }

        /// <summary>Copies between the element array and the bytes (toBytes: array into bytes).</summary>
        private void CopyBytes(Array array, int byteOffset, bool toBytes)
        {
            int count = array.Length;
            if (count == 0) return;
            GCHandle handle;
            try
            {
                handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            }
            catch (ArgumentException)
            {
                CopyElementwise(array, byteOffset, toBytes);
                return;
            }
            try
            {
                IntPtr address = handle.AddrOfPinnedObject();
                if (toBytes) Marshal.Copy(address, Bytes, byteOffset, count * Stride);
                else Marshal.Copy(Bytes, byteOffset, address, count * Stride);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>For element types that cannot be pinned: marshal each element.</summary>
        private void CopyElementwise(Array array, int byteOffset, bool toBytes)
        {
            IntPtr tmp = Marshal.AllocHGlobal(Stride);
            try
            {
                for (int i = 0; i < array.Length; i++)
                {
                    int at = byteOffset + i * Stride;
                    if (toBytes)
                    {
                        Marshal.StructureToPtr(array.GetValue(i), tmp, false);
                        Marshal.Copy(tmp, Bytes, at, Stride);
                    }
                    else
                    {
                        Marshal.Copy(Bytes, at, tmp, Stride);
                        array.SetValue(Marshal.PtrToStructure(tmp, ElementType), i);
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(tmp);
            }
        }
    }

    /// <summary>A vertex buffer holding numVerts vertices of a struct type.</summary>
    public sealed class VertexBuffer : Resource
    {
        private readonly BufferStorage storage;

        public VertexBuffer(Type typeVertexType, int numVerts, Device device, Usage usage,
                            VertexFormats vertexFormat, Pool pool)
            : base(device)
        {
            storage = new BufferStorage(typeVertexType, numVerts);
        }

        /// <summary>Locks the vertices from offsetToLock (in bytes) on and returns them as an array
        /// of the vertex type; Unlock stores the array's contents.</summary>
        public Array Lock(int offsetToLock, LockFlags flags)
        {
            return storage.LockArray(offsetToLock);
        }

        /// <summary>Locks sizeToLock bytes (0: all) from offsetToLock as a stream over the data.</summary>
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            return storage.LockStream(offsetToLock, sizeToLock);
        }

        public void Unlock()
        {
            storage.Unlock();
        }
    }

    /// <summary>An index buffer holding numberIndices indices of type short or int.</summary>
    public sealed class IndexBuffer : Resource
    {
        private readonly BufferStorage storage;

        public IndexBuffer(Type typeIndexType, int numberIndices, Device device, Usage usage, Pool pool)
            : base(device)
        {
            if (typeIndexType != typeof(short) && typeIndexType != typeof(ushort)
                && typeIndexType != typeof(int) && typeIndexType != typeof(uint))
                throw new InvalidCallException("Index type must be a 16- or 32-bit integer, not " + typeIndexType + ".");
            storage = new BufferStorage(typeIndexType, numberIndices);
        }

        /// <summary>Locks the indices from offsetToLock (in bytes) on as an array of the index
        /// type; Unlock stores the array's contents.</summary>
        public Array Lock(int offsetToLock, LockFlags flags)
        {
            return storage.LockArray(offsetToLock);
        }

        /// <summary>Locks sizeToLock bytes (0: all) from offsetToLock as a stream over the data.</summary>
        public GraphicsStream Lock(int offsetToLock, int sizeToLock, LockFlags flags)
        {
            return storage.LockStream(offsetToLock, sizeToLock);
        }

        public void Unlock()
        {
            storage.Unlock();
        }
    }

    /// <summary>A vertex declaration: the element list, ending with VertexElement.VertexDeclarationEnd.</summary>
    public sealed class VertexDeclaration : IDisposable
    {
        private bool disposed;

        public VertexDeclaration(Device device, VertexElement[] elements)
        {
            if (device == null) throw new ArgumentNullException("device");
            if (elements == null || elements.Length == 0) throw new InvalidCallException("A vertex declaration needs elements.");
        }

        public bool Disposed { get { return disposed; } }

        public void Dispose()
        {
            disposed = true;
        }
    }
}
