// Stand-in for UnityEngine's TextAsset (the engine is not here): the bytes of a text or binary file from
// data/ (Resources, bundles); text decodes them as UTF-8, or UTF-16 when the file starts with its BOM,
// without the BOM.
using System.Text;

namespace UnityEngine
{
    public partial class TextAsset : Object
    {
        readonly byte[] data;
        string decoded;

        internal TextAsset(string name, byte[] bytes)
        {
            this.name = name;
            data = bytes;
        }

        /// <summary>A copy of the file's bytes.</summary>
        public byte[] bytes
        {
            get { return (byte[])data.Clone(); }
        }

        public string text
        {
            get
            {
                if (decoded == null)
                {
                    if (data.Length >= 2 && data[0] == 0xFF && data[1] == 0xFE)
                        decoded = Encoding.Unicode.GetString(data, 2, data.Length - 2);
                    else if (data.Length >= 2 && data[0] == 0xFE && data[1] == 0xFF)
                        decoded = Encoding.BigEndianUnicode.GetString(data, 2, data.Length - 2);
                    else if (data.Length >= 3 && data[0] == 0xEF && data[1] == 0xBB && data[2] == 0xBF)
                        decoded = Encoding.UTF8.GetString(data, 3, data.Length - 3);
                    else
                        decoded = Encoding.UTF8.GetString(data);
                }
                return decoded;
            }
        }
    }
}
