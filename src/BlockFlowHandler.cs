/*
 * Measures the play area between two anchors once the container has finished stretching, and gives
 * Lua a random spawn point along its top edge through the BlockFlowing module. Awake stores the
 * instance in the static main, and OnDestroy clears it. The Lua function reads main, so a live
 * instance is needed before Lua calls it.
 */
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
        main = this;

        mTrans = transform;

        if (Container != null)
        {
            mSticker = GCOptimize.X_GetComponent<StretchedSticker>(Container);
            if (mSticker != null)
            {
                mSticker.AddOnAfterStretched(DoSticker, mSticker.runOnlyOnce);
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

        int rawWidth = 2;
        if (Container != null && mSticker != null)
        {
            // This width is replaced below by the anchor span; only the early return matters here.
            rawWidth = 2 + Mathf.RoundToInt(mSticker.rawWidth * Container.transform.localScale.x);
        }
        else return;

        // Anchors are converted into this object's local space, and the absolute differences give
        // the area's size.
        Vector3 vTopPointer = mTrans.InverseTransformPoint(topPosition.transform.position);
        Vector3 vBottomPointer = mTrans.InverseTransformPoint(bottomPosition.transform.position);

        rawWidth = Mathf.Abs(Mathf.CeilToInt(vTopPointer.x - vBottomPointer.x));
        int rawHeight = Mathf.Abs(Mathf.CeilToInt(vTopPointer.y - vBottomPointer.y));

        // An odd height is rounded up to even, for example 801 to 802.
        if ((rawHeight & 1) == 1)
        {
            rawHeight++;
        }

        mRawWidth = rawWidth;
        mRawHeight = rawHeight;

        // Anchors are hidden once measured.
        topPosition.gameObject.SetActive(false);
        bottomPosition.gameObject.SetActive(false);
    }

    #region Lua 整合

    /// <summary>
    /// 取得上方隨機點位
    /// </summary>
    private Vector2 GetTopPosition()
    {
        Vector2 position = Vector2.zero;

        float height = mRawHeight;
        // mRawWidth / 2 is integer division before the float conversion. For example, 601 gives
        // 300, so x is drawn from -300 to 300.
        float width = mRawWidth / 2;

        position.x = Random.Range(-width, width);

        // The spawn y is fixed at the upper edge. For example, a height of 800 gives 400.
        position.y = height / 2;

        return position;
    }

    [MonoPInvokeCallback(typeof(LuaCSFunction))]
    private static int getTopPosition(System.IntPtr L)
    {
        var position = BlockFlowHandler.main.GetTopPosition();

        LuaRgsHelper.Put(position.x);
        LuaRgsHelper.Put(position.y);

        // Tells Lua that two values, x and y, were pushed.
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
