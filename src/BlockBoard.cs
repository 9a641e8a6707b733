/*
 * Sets up one board cell's NGUI sprites to match the current game mode. Awake finds the Outline
 * child and its nested child to fill mBlockOut and mBlockIn. SetData then sets sprite names, flips
 * and the outline offset, and it needs both sprites to have been found in triangle and hexa modes.
 * Create spawns the hexa or the standard board prefab under a parent, chosen by the same mode.
 */
using UnityEngine;

public class BlockBoard : MonoBehaviour
{
    internal UISprite mBlockIn;
    internal UISprite mBlockOut;

    /// <summary>
    /// Index 1 (no flip) is used for upward cells and index 0 (vertical flip) for downward cells.
    /// </summary>
    private static UIBasicSprite.Flip[] BlockFlips = new UIBasicSprite.Flip[] { UIBasicSprite.Flip.Vertically, UIBasicSprite.Flip.Nothing };
    /// <summary>
    /// Index 0 is the normal inner sprite, 1 the outline and 2 the edit-mode inner sprite; HexaUri
    /// follows the same layout.
    /// </summary>
    internal static string[] BlockUri = new string[] { "tri-block-in", "tri-block-out", "gray-block-in" };

    internal static string[] HexaUri = new string[] { "hexa-block-in", "hexa-block-out", "gray-hexa-block" };

    public int X = 0;
    public int Y = 0;
	void Awake()
	{
		GameObject outline = M5UIPrefs.GO_FindCall_X(gameObject, "Outline");
        if (outline != null)
        {
            mBlockOut = outline.X_GetComponent<UISprite>();

            // The inner sprite is searched only under the outline, so if Outline is missing, both
            // sprites stay null.
            GameObject blockIn = M5UIPrefs.GO_FindCall_X(outline, "X");
            if (blockIn != null)
            {
				mBlockIn = blockIn.X_GetComponent<UISprite>();
            }
        }
	}
    /// <summary>
    /// Does nothing for game modes other than TRIANGLE and HEXA.
    /// </summary>
    public void SetData(bool isUp, bool isEdit)
    {
        if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            if (isEdit)
            {
                this.mBlockIn.spriteName = BlockBoard.BlockUri[2];
            }
            else
            {
                this.mBlockIn.spriteName = BlockBoard.BlockUri[0];
            }
            // Inner sprite and outline share one flip. The outline moves 2.2 units down for upward
            // cells and 2.2 units up for downward cells.
            if (isUp)
            {
                this.mBlockIn.flip = BlockBoard.BlockFlips[1];
                this.mBlockOut.spriteName = BlockBoard.BlockUri[1];
                this.mBlockOut.flip = BlockBoard.BlockFlips[1];
                this.mBlockOut.transform.localPosition = new Vector3(0, -2.2f, 0);
            }
            else
            {
                this.mBlockIn.flip = BlockBoard.BlockFlips[0];
                this.mBlockOut.spriteName = BlockBoard.BlockUri[1];
                this.mBlockOut.flip = BlockBoard.BlockFlips[0];
                this.mBlockOut.transform.localPosition = new Vector3(0, 2.2f, 0);
            }
        }
        else if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            if (isEdit)
            {
                this.mBlockIn.spriteName = BlockBoard.HexaUri[2];
                // Both branches set the same 90×84 size; only the sprite name differs.
                this.mBlockIn.SetDimensions(90, 84);
            }
            else
            {
                this.mBlockIn.spriteName = BlockBoard.HexaUri[0];
                this.mBlockIn.SetDimensions(90, 84);
            }
            this.mBlockOut.spriteName = BlockBoard.HexaUri[1];
        }
    }
    public static BlockBoard Create(GameObject parent)
    {
        BlockBoard board = null;
        // Every mode other than HEXA, triangle included, uses the standard BlockBoard prefab.
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            board = parent.Spawn<BlockBoard>("addons/blockfun/HexaBoard", Vector3.zero);
        }
        else
        {
            board = parent.Spawn<BlockBoard>("addons/blockfun/BlockBoard", Vector3.zero);
        }
        return board;
    }
}
