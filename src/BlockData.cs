using System.Collections.Generic;
using LitJson;

/// <summary>
/// Level data of the block puzzle, in the form the package files hold it.
/// </summary>
public static class BlockData
{
    /// <summary>
    /// One level on a width x height board, cells coded x + y * width. level[i] holds piece i's
    /// cells: the first blockcount pieces make the solution and any after them are decoys. index
    /// is the order of the pieces in the tray (also their colour), num the level's position in its
    /// package.
    /// </summary>
    public class Level
    {
        public byte[][] level;
        public byte[] hinder;
        public int width;
        public int height;
        public bool isDouble;
        public bool isRotate;
        public bool isFake;
        public int blockcount;
        public bool isReverse;
        public string data;
        public byte[] index;
        public byte[] rotateIndex;
        public int num;
        public bool locked;
        public bool isClear;
    }

    /// <summary>
    /// The levels of one package file, in file order.
    /// </summary>
    public class Package
    {
        public string name;
        public List<Level> levels = new List<Level>();

        public int GetCount()
        {
            return levels.Count;
        }
    }

    public static class Json
    {
        /// <summary>
        /// Reads a JSON array of levels, as JsonHelper.Serialize writes a list of them.
        /// </summary>
        public static Level[] Deserialize(string json)
        {
            return JsonMapper.ToObject<Level[]>(json);
        }
    }
}
