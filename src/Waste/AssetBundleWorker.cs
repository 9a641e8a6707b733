/*
 * Tracks asset requests by asset and completes package reads in a fixed order. Each data request
 * goes into mDataWait and is read by DoWork, either in Update or in WorkLoop. It then passes
 * through mDataDone and is finished by FinishDataRequest in Update, which sets done last. The
 * mDataWait lock guards the wait queue, mWork2, mStop and mThread, and WorkLoop sleeps on that
 * monitor; mDataDone has its own lock. Init must run before any Post call, because those use
 * mInstance without a null check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using Waste.PkgTools;

namespace Waste
{
    /// <summary>
    /// Runs the asset requests. Every frame, on the main thread, it advances the bundle and
    /// Resources requests (AssetBundleManager.DoUpdateRequests) and finishes the package data
    /// requests. Reading package data (DataRequest.OnWork) runs on the main thread in that same
    /// pump until EnableWork2(true) hands it to a background thread.
    /// </summary>
    public class AssetBundleWorker : MonoBehaviour
    {
        /// <summary>
        /// Set by Init and cleared by OnDestroy only while it still points to that component.
        /// EnableWork2 and FindRequest do nothing while it is null.
        /// </summary>
        public static AssetBundleWorker mInstance;

        /// <summary>
        /// Holds one entry per asset: posting a second request for the same Xpq3AssetInfo replaces
        /// the first in this map. Data requests are taken out in FinishDataRequest.
        /// </summary>
        public Dictionary<AssetBundleManager.Xpq3AssetInfo, Request> activeRequests =
            new Dictionary<AssetBundleManager.Xpq3AssetInfo, Request>(100);
        public List<BundleRequest> bundleRequests = new List<BundleRequest>(100);

        private Queue<DataRequest> mDataWait = new Queue<DataRequest>(100);
        /// <summary>
        /// Holds reads that are done and wait for OnMain. Whichever side ran DoWork fills it, and
        /// only Update drains it.
        /// </summary>
        private Queue<DataRequest> mDataDone = new Queue<DataRequest>(100);
        private Boolean mWork2 = false;
        private Boolean mStop = false;
        private Thread mThread;

        public static void Init()
        {
            if (mInstance != null)
                return;

            // The worker lives on the app object when there is one, like the app's other services.
            GameObject host = GameApp.GetGameObject();
            if (host == null)
                host = new GameObject("AssetBundleWorker");
            mInstance = host.AddComponent<AssetBundleWorker>();
            FWDebugUtil.Log("[AssetBundleWorker]init");
        }

        public static void EnableWork2(Boolean enable)
        {
            AssetBundleWorker w = mInstance;
            if (w == null)
                return;

            // The flag and the thread are changed under the wait-queue lock, so WorkLoop sees
            // mWork2 and the queue together. PulseAll wakes it to take requests that are already
            // queued.
            lock (w.mDataWait)
            {
                w.mWork2 = enable;
                // The thread is created only once. EnableWork2(false) later leaves it alive but
                // waiting, Update reads again, and a later true reuses the same thread.
                if (enable && w.mThread == null)
                {
                    w.mThread = new Thread(w.WorkLoop);
                    w.mThread.IsBackground = true;
                    w.mThread.Name = "AssetBundleWorker";
                    w.mThread.Start();
                }
                Monitor.PulseAll(w.mDataWait);
            }
        }

        public static void PostBundleRequest(BundleRequest req)
        {
            AssetBundleWorker w = mInstance;
            w.activeRequests[req.assetInfo] = req;
            w.bundleRequests.Add(req);
        }

        public static void PostDataRequest(DataRequest req)
        {
            AssetBundleWorker w = mInstance;
            // The map entry is written before the request is queued, so FindRequest finds it while
            // it still waits.
            w.activeRequests[req.assetInfo] = req;
            lock (w.mDataWait)
            {
                w.mDataWait.Enqueue(req);
                // WorkLoop wakes on this pulse, but while mWork2 is false it waits again and
                // Update reads the request instead.
                Monitor.PulseAll(w.mDataWait);
            }
        }

        public static Request FindRequest(AssetBundleManager.Xpq3AssetInfo assetInfo)
        {
            AssetBundleWorker w = mInstance;
            if (w == null)
                return null;

            Request req;
            // TryGetValue leaves req null when no request for that asset is in the map.
            w.activeRequests.TryGetValue(assetInfo, out req);
            return req;
        }

        private void Update()
        {
            AssetBundleManager.DoUpdateRequests();

            // Before the background thread takes over, package reads run here, at most as many
            // per frame as bundle requests: 100 while the app starts, 10 after.
            Int32 k = AssetBundleManager.anyLoading ? 100 : 10;
            // For example, with anyLoading true and 150 requests waiting, 100 are read this frame
            // and the other 50 in the next.
            for (Int32 n = 0; n < k; n++)
            {
                DataRequest req = null;
                lock (this.mDataWait)
                {
                    // This is checked under the lock on every pass. Once mWork2 is set, the reads
                    // left in the queue belong to the thread and Update takes no more.
                    if (this.mWork2 || this.mDataWait.Count == 0)
                        break;
                    req = this.mDataWait.Dequeue();
                }
                // DoWork runs outside both locks, so a slow read never holds a queue.
                DoWork(req);
                lock (this.mDataDone)
                    this.mDataDone.Enqueue(req);
            }

            // This drains every finished read, from this frame's loop or from the thread, so a
            // request read above is finished in the same Update call.
            while (true)
            {
                DataRequest req = null;
                lock (this.mDataDone)
                {
                    if (this.mDataDone.Count == 0)
                        break;
                    req = this.mDataDone.Dequeue();
                }
                FinishDataRequest(req);
            }
        }

        /// <summary>
        /// Sets mStop and wakes the thread, which returns at its next check. A read already running
        /// still finishes, but requests left in the queue are neither read nor finished.
        /// </summary>
        private void OnDestroy()
        {
            lock (this.mDataWait)
            {
                this.mStop = true;
                Monitor.PulseAll(this.mDataWait);
            }
            if (mInstance == this)
                mInstance = null;
        }

        private void WorkLoop()
        {
            while (true)
            {
                DataRequest req;
                lock (this.mDataWait)
                {
                    // The thread sleeps while reads are not handed to it or nothing is queued.
                    // mStop ends the loop even with requests left.
                    while (!this.mStop && (!this.mWork2 || this.mDataWait.Count == 0))
                        Monitor.Wait(this.mDataWait);
                    if (this.mStop)
                        return;
                    req = this.mDataWait.Dequeue();
                }
                DoWork(req);
                lock (this.mDataDone)
                    this.mDataDone.Enqueue(req);
            }
        }

        private static void DoWork(DataRequest req)
        {
            try
            {
                req.OnWork();
            }
            catch (Exception e)
            {
                // The request still goes on through OnMain and FinishDataRequest, so OnMain must
                // accept a size of -1.
                req.size = -1;
                FWDebugUtil.LogError("AssetBundleWorker.OnWork error : {0}, {1}", req.assetInfo.name, e.ToString());
            }
        }

        private void FinishDataRequest(DataRequest req)
        {
            AssetBundleManager.Xpq3AssetInfo assetInfo = req.assetInfo;
            // The timer covers only OnMain, so the commit and Free below are not timed.
            using (new Xpq3ReqTimer(assetInfo.name, "DataRequest.OnMain"))
            {
                try
                {
                    req.OnMain();
                }
                catch (Exception e)
                {
                    // A failing OnMain leaves result null, and that null is what gets committed.
                    req.result = null;
                    FWDebugUtil.LogError("AssetBundleWorker.OnMain error : {0}, {1}", assetInfo.name, e.ToString());
                }
            }

            // The request leaves the map first. Then Commit's return value replaces the result,
            // and Free gives back the package buffer. done is set last, so whoever polls isDone
            // sees the final result and no live buffer.
            this.activeRequests.Remove(assetInfo);
            req.result = assetInfo.Commit(req.result);
            req.Free();
            req.done = true;
        }

        /// <summary>
        /// Times one step of a request and logs it when asset notes are on.
        /// </summary>
        public struct Xpq3ReqTimer : IDisposable
        {
            private String assetName;
            private String opName;
            private Int32 tick;

            public Xpq3ReqTimer(String assetName, String opName)
            {
                this.assetName = assetName;
                this.opName = opName;
                // The clock is read only when notes are on, and Dispose tests the same flag before
                // it logs.
                this.tick = AssetBundleUri.m_abnote_enable ? Environment.TickCount : 0;
            }

            public void Dispose()
            {
                if (!AssetBundleUri.m_abnote_enable)
                    return;

                // TickCount counts milliseconds, and the unchecked subtraction stays right across
                // its wrap: from int.MaxValue-5 to int.MinValue+4 it gives 10.
                Int32 dt = Environment.TickCount - this.tick;
                FWDebugUtil.Log("Asset Request : {0}ms, {1}, {2}", dt, this.opName, this.assetName);
            }
        }

        /// <summary>
        /// A load through Resources or an asset bundle, advanced by
        /// AssetBundleManager.UpdateBundleRequest.
        /// </summary>
        public class BundleRequest : Request
        {
            public enum State
            {
                None,
                ResourcesWait,
                ResourcesLoad,
                BundleWait,
                BundleCreate,
                BundleLoad,
                AssetFileWait,
                AssetFileLoad,
            }

            public State state;
            public AsyncOperation assetReq;
            public AssetBundleCreateRequest bundleReq;

            public Boolean assetIsDone { get; set; }
            public object assetObj { get; set; }

            public override Boolean isDone
            {
                get
                {
                    return this.assetIsDone;
                }
            }

            public override UnityEngine.Object asset
            {
                get
                {
                    return this.assetObj as UnityEngine.Object;
                }
            }

            public override object data
            {
                get
                {
                    return this.assetObj;
                }
            }

            /// <summary>
            /// Stores the object without setting assetIsDone, so isDone stays false until that flag
            /// is set.
            /// </summary>
            public void LoadAsset(UnityEngine.Object obj)
            {
                this.assetObj = obj;
            }

            /// <summary>
            /// Returns every field to its starting value so that the object can be handed out
            /// again. OnDispose calls this before PutRequest takes the request back.
            /// </summary>
            protected override void Clear()
            {
                base.Clear();
                this.state = State.None;
                this.assetReq = null;
                this.bundleReq = null;
                this.assetIsDone = false;
                this.assetObj = null;
            }

            protected override void OnDispose()
            {
                Clear();
                AssetBundleManager.PutRequest(this);
            }
        }

        /// <summary>
        /// A read of a package entry: OnWork reads the bytes (worker), OnMain turns them into the
        /// result (main thread), then the worker commits the result and calls Free.
        /// </summary>
        public abstract class DataRequest : Request
        {
            /// <summary>
            /// Holds the byte count from LoadPackageRawAsync, -1 after a failing OnWork, and 0
            /// after Free.
            /// </summary>
            public Int32 size;
            /// <summary>
            /// Points to a native buffer owned by this request until Free destroys it. An OnMain
            /// that keeps the buffer sets this to IntPtr.Zero so that Free leaves it alone.
            /// </summary>
            public IntPtr rawPtr = IntPtr.Zero;
            public object result;
            /// <summary>
            /// volatile, so a read of isDone sees the store that FinishDataRequest makes last.
            /// </summary>
            internal volatile Boolean done;

            public override Boolean isDone
            {
                get
                {
                    return this.done;
                }
            }

            public override UnityEngine.Object asset
            {
                get
                {
                    return this.result as UnityEngine.Object;
                }
            }

            public override object data
            {
                get
                {
                    return this.result;
                }
            }

            public virtual void OnWork()
            {
                // Fills rawPtr through the out argument. This runs on the worker thread or in
                // Update, never inside either lock.
                this.size = AssetBundleManager.LoadPackageRawAsync(this.assetInfo, out this.rawPtr);
            }

            public abstract void OnMain();

            /// <summary>
            /// Gives back the package buffer unless OnMain took it over.
            /// </summary>
            internal virtual void Free()
            {
                // The field is cleared before destroyBuffer, so a second Free, such as the one
                // Clear makes, finds zero and does nothing.
                IntPtr p = this.rawPtr;
                if (p != IntPtr.Zero)
                {
                    this.rawPtr = IntPtr.Zero;
                    PkgFunctions.destroyBuffer(p);
                }
                this.size = 0;
            }

            protected override void Clear()
            {
                base.Clear();
                Free();
                this.result = null;
                // Free has already run here, so even a request cleared without being finished
                // gives its buffer back.
                this.done = false;
            }
        }
    }
}
