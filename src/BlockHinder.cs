using UnityEngine;

/// <summary>
/// Obstacle cell drawn as a triangle or hexagon depending on BlockGameMode.gameInt, like BlockBoard:
/// the prefab's root carries the obstacle's UISprite.
/// </summary>
public class BlockHinder : MonoBehaviour
{
    internal UISprite mHinder;

    /// <summary>
    /// Index 0 flips vertically for down-pointing triangles, index 1 leaves up-pointing ones
    /// unflipped.
    /// </summary>
    private static UIBasicSprite.Flip[] HinderFlips = new UIBasicSprite.Flip[] { UIBasicSprite.Flip.Vertically, UIBasicSprite.Flip.Nothing };

    internal static string BlockUri = "tri-block-hinder";
    internal static string HexaUri = "hexa-block-hinder";

    void Awake()
    {
        mHinder = gameObject.X_GetComponent<UISprite>();
    }

    /// <summary>
    /// isUp is the triangle cell's orientation; hexagons ignore it.
    /// </summary>
    public void SetData(bool isUp)
    {
        if (BlockGameMode.gameInt == BlockGameType.TRIANGLE)
        {
            this.mHinder.spriteName = BlockHinder.BlockUri;
            this.mHinder.flip = isUp ? BlockHinder.HinderFlips[1] : BlockHinder.HinderFlips[0];
        }
        else if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            this.mHinder.spriteName = BlockHinder.HexaUri;
            this.mHinder.SetDimensions(90, 84);
        }
    }

    public static BlockHinder Create(GameObject parent)
    {
        BlockHinder hinder = null;
        if (BlockGameMode.gameInt == BlockGameType.HEXA)
        {
            hinder = parent.Spawn<BlockHinder>("addons/blockfun/HexaHinder", Vector3.zero);
        }
        else
        {
            hinder = parent.Spawn<BlockHinder>("addons/blockfun/BlockHinder", Vector3.zero);
        }
        return hinder;
    }
}
