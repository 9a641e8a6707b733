using UnityEngine;

/// <summary>
/// The project's texture widget (UITexture) that can also be drawn in grey, e.g. for a locked item
/// (Lua: GO_SetNGUIGrayscale, LazyTexture:SetGrayscale).
/// </summary>
public class NGUILazyTexture : UITexture
{
	[SerializeField] protected bool mGrayscale = false;

	public bool grayscale
	{
		get { return mGrayscale; }
		set
		{
			if (mGrayscale != value)
			{
				mGrayscale = value;
				MarkAsChanged();
			}
		}
	}
}
