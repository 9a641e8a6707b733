using System;
using System.Collections.Generic;

namespace Waste
{
	/// <summary>
	/// A bump allocator over native blocks for parsed table text, lines and cells. Chunks are
	/// zero-filled and never freed one by one; Clear and Dispose free every block at once, and the
	/// heap can be used again afterwards (Dispose may be called more than once).
	/// </summary>
	public unsafe class TinyNativeHeap
	{
		const int cBlockSize = 64 * 1024;
		const int cAlign = 8;

		private List<IntPtr> mBlocks = new List<IntPtr>(4);
		private byte* mPos;
		private byte* mEnd;

		~TinyNativeHeap()
		{
			Clear();
		}

		/// <summary>
		/// Returns bytes of zeroed memory, 8-byte aligned, valid until Clear or Dispose. A request
		/// larger than a block gets a block of its own.
		/// </summary>
		public void* AllocateChunk(int bytes)
		{
			if (bytes < 0) {
				throw new ArgumentOutOfRangeException("bytes");
			}
			int size = (bytes + (cAlign - 1)) & ~(cAlign - 1);
			if (size == 0) {
				size = cAlign;
			}
			if (size > cBlockSize / 4) {
				return NewBlock(size);
			}
			if (mPos == null || mEnd - mPos < size) {
				mPos = (byte*)NewBlock(cBlockSize);
				mEnd = mPos + cBlockSize;
			}
			byte* p = mPos;
			mPos += size;
			return p;
		}

		private void* NewBlock(int size)
		{
			void* p = System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)size);
			mBlocks.Add((IntPtr)p);
			return p;
		}

		public void Clear()
		{
			var blocks = mBlocks;
			for (int i = 0; i < blocks.Count; ++i) {
				System.Runtime.InteropServices.NativeMemory.Free((void*)blocks[i]);
			}
			blocks.Clear();
			mPos = null;
			mEnd = null;
		}

		public void Dispose()
		{
			Clear();
		}
	}
}
