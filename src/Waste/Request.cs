using System;

namespace Waste
{
    /// <summary>
    /// A pooled, reference-counted asset request. The pool hands it out with a count of 1, which
    /// belongs to the caller; every AddRef needs its own Release.
    /// </summary>
    public abstract class Request
    {
        public AssetBundleManager.Xpq3AssetInfo assetInfo;

        public Int32 RefCount { get; set; }

        public abstract Boolean isDone { get; }

        public virtual UnityEngine.Object asset
        {
            get
            {
                return null;
            }
        }

        public virtual object data
        {
            get
            {
                return null;
            }
        }

        public void AddRef()
        {
            ++this.RefCount;
        }

        public void Release()
        {
            if (--this.RefCount > 0)
                return;

            // A request released while the worker still holds it is left to finish and be
            // collected; only a finished one goes back to its pool.
            if (!this.isDone)
                return;

            OnDispose();
        }

        protected abstract void OnDispose();

        /// <summary>
        /// Resets the state shared by every request before it goes back to its pool.
        /// </summary>
        protected virtual void Clear()
        {
            this.assetInfo = null;
            this.RefCount = 0;
        }
    }
}
