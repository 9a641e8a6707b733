// Stand-in for NGUI's UIBasicSprite, UISprite, UI2DSprite, UITexture, UILabel and UIFont (NGUI is not here;
// nothing is drawn): the widgets keep what they would draw (sprite name, flip, fill, text and font
// size), so the player can print it and the code can read it back.
using UnityEngine;

public abstract partial class UIBasicSprite : UIWidget
{
    public enum Type { Simple, Sliced, Tiled, Filled, Advanced }
    public enum Flip { Nothing, Horizontally, Vertically, Both }

    [SerializeField] protected Type mType = Type.Simple;
    [SerializeField] protected Flip mFlip = Flip.Nothing;
    [SerializeField] protected float mFillAmount = 1f;

    public Type type
    {
        get { return mType; }
        set { if (mType != value) { mType = value; MarkAsChanged(); } }
    }

    public Flip flip
    {
        get { return mFlip; }
        set { if (mFlip != value) { mFlip = value; MarkAsChanged(); } }
    }

    // The filled share (0..1) of a Filled sprite.
    public float fillAmount
    {
        get { return mFillAmount; }
        set { float v = Mathf.Clamp01(value); if (mFillAmount != v) { mFillAmount = v; MarkAsChanged(); } }
    }
}

public partial class UISprite : UIBasicSprite
{
    [SerializeField] protected string mSpriteName;

    public string spriteName
    {
        get { return mSpriteName; }
        set { if (mSpriteName != value) { mSpriteName = value; MarkAsChanged(); } }
    }
}

public partial class UI2DSprite : UIBasicSprite
{
}

public partial class UITexture : UIBasicSprite
{
}

public partial class UIFont : MonoBehaviour
{
}

public partial class UILabel : UIWidget
{
    [SerializeField] protected string mText = "";
    [SerializeField] protected int mFontSize = 16;
    [SerializeField] protected UIFont mFont;

    public string text
    {
        get { return mText; }
        set { if (value == null) value = ""; if (mText != value) { mText = value; MarkAsChanged(); } }
    }

    public int fontSize
    {
        get { return mFontSize; }
        set { value = Mathf.Clamp(value, 0, 256); if (mFontSize != value) { mFontSize = value; MarkAsChanged(); } }
    }

    public UIFont bitmapFont
    {
        get { return mFont; }
        set { if (mFont != value) { mFont = value; MarkAsChanged(); } }
    }
}
