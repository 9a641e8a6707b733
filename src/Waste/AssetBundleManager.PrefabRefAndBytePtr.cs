/*
 * Gives text and file assets a native copy of their bytes, and holds the record that keeps a
 * loaded bundle asset waiting on other requests. CheckBytePtr and VerifyBytePtr copy only while
 * mBytep is null. Both go through CopyToNative, which sets the byte count and returns memory
 * allocated under the AssetBundle tag.
 */
using System;
using System.Collections.Generic;

namespace Waste
{
    public partial class AssetBundleManager
    {
        /// <summary>
        /// Holds a loaded bundle asset back until the requests it depends on are done.
        /// </summary>
        internal class PrefabRefRequest
        {
            public List<Request> requests = new List<Request>(4);
            public Int32 index;
            public AssetBundleWorker.BundleRequest source;
            public UnityEngine.Object assetRef;
        }

        public partial class RawAsset_Text
        {
            /// <summary>
            /// Copies the text asset's bytes once into native memory, which OnDispose frees.
            /// </summary>
            unsafe private void CheckBytePtr()
            {
                if (this.mBytep != null)
                    return;

                this.mBytep = CopyToNative(this.asset.bytes, out this.mBytec);
            }
        }

        public partial class RawAsset_File
        {
            unsafe private void VerifyBytePtr()
            {
                if (this.mBytep != null)
                    return;

                // With no data yet, mBytep stays null, so a later call tries the copy again.
                if (this.mData == null)
                    return;

                this.mBytep = CopyToNative(this.mData, out this.mBytec);
            }
        }

        private static unsafe Byte* CopyToNative(Byte[] raw, out Int32 count)
        {
            // A null or empty array still reaches Alloc, with a count of 0, and nothing is copied.
            count = raw == null ? 0 : raw.Length;
            Byte* p = (Byte*)NativeMemory.Alloc(count, NativeMemoryType.AssetBundle);
            if (count > 0)
                System.Runtime.InteropServices.Marshal.Copy(raw, 0, new IntPtr(p), count);
            return p;
        }
    }
}
