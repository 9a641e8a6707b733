using LuaInterface;
using UnityEngine;

public class BlockFlowHandler : MonoBehaviour
{
    public static BlockFlowHandler main { get; private set; }

    public static string libName = "BlockFlowing";

    public GameObject bottomPosition; // 下方錨點
    public GameObject topPosition; // 上方錨點

    public GameObject Container;

    internal int mRawWidth = 2;
    internal int mRawHeight = 2;

    internal Transform mTrans;
    internal StretchedSticker mSticker;

    /// <summary>
    /// 初始化
    /// </summary>
    private void Awake()
    {
        // Keeps a single static instance for the Lua callback. It is cleared in OnDestroy, so
        // calls made after that find no instance.
        main = this;

        mTrans = transform;

        if (Container != null)
        {
            mSticker = GCOptimize.X_GetComponent<StretchedSticker>(Container);
            if (mSticker != null)
            {
                var runOnlyOnce = mSticker.runOnlyOnce;
                mSticker.AddOnAfterStretched(DoSticker, runOnlyOnce);
            }
        }
    }

    private void OnDestroy()
    {
        main = null;
    }

    /// <summary>
    /// 拉伸調整位置&移動器大小
    /// </summary>
    private void DoSticker()
    {
        if (mSticker == null)
        {
            mSticker = Container == null ? null : GCOptimize.X_GetComponent<StretchedSticker>(Container);
        }

        int RAW_SIZE = 2;
        if (Container != null && mSticker != null)
        {
            Transform controlTrans = Container.transform;
            Vector3 scale = controlTrans.localScale;
            float rawWidth = mSticker.rawWidth;
            // Overwritten below by the distance between the anchors, which is measured in this
            // transform's local space.
            RAW_SIZE = 2 + Mathf.RoundToInt(rawWidth * scale.x);
        }
        else return;

        Transform _lTrans = mTrans;

        Vector3 vTopPointer = _lTrans.InverseTransformPoint(topPosition.transform.position);
        Vector3 vBottomPointer = _lTrans.InverseTransformPoint(bottomPosition.transform.position);

        RAW_SIZE = Mathf.Abs(Mathf.CeilToInt(vTopPointer.x - vBottomPointer.x));
        int rawHeight = Mathf.Abs(Mathf.CeilToInt(vTopPointer.y - vBottomPointer.y));

        if ((rawHeight & 1) == 1)
        {
            rawHeight++;
        }

        mRawWidth = RAW_SIZE;
        mRawHeight = rawHeight;

        // The anchors are only needed for measuring, so they are hidden once that is done.
        topPosition.gameObject.SetActive(false);
        bottomPosition.gameObject.SetActive(false);
    }

    #region Lua 整合

    /// <summary>
    /// 取得上方隨機點位
    /// </summary>
    private Vector2 GetTopPosition()
    {
        Vector2 ValuePosition = Vector2.zero;

        float height = mRawHeight;
        // This is integer division before the conversion to float, so an odd width loses its half.
        // For example, 301 gives a range of ±150.
        float width = mRawWidth / 2;

        ValuePosition.x = Random.Range(-width, width);

        // The spawn y is fixed at the upper edge. For example, a height of 800 gives 400.
        ValuePosition.y = height / 2;

        return ValuePosition;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int getTopPosition(System.IntPtr L)
    {
        // Throws if the handler has not woken up yet or has been destroyed.
        var ValuePosition = BlockFlowHandler.main.GetTopPosition();

        LuaRgsHelper.Put(ValuePosition.x);
        LuaRgsHelper.Put(ValuePosition.y);

        // The return value tells Lua the call left two results, x and y.
        return 2;
    }

    public static void Register(System.IntPtr L)
    {
        using (var module = LuaRgsHelper.RgsM(libName))
        {
            LuaRgsHelper.FunctionX("GetTopPosition", BlockFlowHandler.getTopPosition);
        }
    }

    #endregion
}
