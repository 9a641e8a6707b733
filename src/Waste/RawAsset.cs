using System;
using System.Runtime.InteropServices;
using Waste.PkgTools;

namespace Waste
{
    /// <summary>
    /// Text or binary asset data that may sit in native memory. Dispose frees that memory; the
    /// subclasses' finalizers free it too when Dispose was not called.
    /// </summary>
    public abstract class RawAsset : IDisposable
    {
        public abstract String name { get; }
        public abstract Byte[] bytes { get; }
        public abstract String text { get; }
        public abstract unsafe Byte* bytep { get; }
        public abstract Int32 byteCount { get; }
        public abstract unsafe Char* charp { get; }
        public abstract Int32 charCount { get; }

        public abstract void OnDispose();

        public void Dispose()
        {
            OnDispose();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Bytes read from a file: either a managed array (data) or a package buffer (raw) that
    /// Dispose gives back. A byteCount below 0 means the file was missing or unreadable.
    /// </summary>
    public class RawData : IDisposable
    {
        public IntPtr raw = IntPtr.Zero;
        public Int32 byteCount;
        public Byte[] data;

        private GCHandle mPin;

        public Boolean valid
        {
            get
            {
                return this.byteCount >= 0;
            }
        }

        public Byte[] bytes
        {
            get
            {
                if (this.byteCount < 0)
                    return null;
                if (this.data != null)
                    return this.data;

                Byte[] copy = new Byte[this.byteCount];
                if (this.byteCount > 0)
                    Marshal.Copy(this.raw, copy, 0, this.byteCount);
                return copy;
            }
        }

        /// <summary>
        /// Points at the bytes until Dispose; a managed array stays pinned until then.
        /// </summary>
        public unsafe Byte* bytep
        {
            get
            {
                if (this.data == null)
                    return (Byte*)this.raw.ToPointer();

                if (!this.mPin.IsAllocated)
                    this.mPin = GCHandle.Alloc(this.data, GCHandleType.Pinned);
                return (Byte*)this.mPin.AddrOfPinnedObject().ToPointer();
            }
        }

        public void Dispose()
        {
            if (this.mPin.IsAllocated)
                this.mPin.Free();

            IntPtr p = this.raw;
            if (p != IntPtr.Zero)
            {
                this.raw = IntPtr.Zero;
                PkgFunctions.destroyBuffer(p);
            }
        }
    }
}
