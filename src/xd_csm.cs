/// <summary>
/// Scrambles byte arrays with a keyed substitution cipher on 4-bit nibbles, and uses it to turn
/// 24-bit promo numbers into 6-digit hex codes and back, and to check 12-digit hex gift coupons.
/// Each codec splits bytes into nibbles and runs _4bit_encode or _4bit_decode passes. A pass XORs
/// overlapping nibble pairs with key nibbles and maps them through the static tables m_e and m_d,
/// then the nibbles are packed back into bytes. The tables are state shared by every call:
/// setMapping swaps them for caller arrays and resetMapping refills them from g_e and g_d.
/// </summary>
public class xd_csm
{
    public xd_csm()
    {
    }

    /// <summary>
    /// An instance method that replaces the static tables for every caller, by reference. Later
    /// resetMapping writes into the arrays passed here, and each must have 256 entries because
    /// codecs index them with any byte value.
    /// </summary>
    private void setMapping(byte[] _e, byte[] _d)
    {
        m_e = _e;
        m_d = _d;
    }

    /// <summary>
    /// Copies m_e.Length entries from the g_ tables, so tables set through setMapping are
    /// overwritten in place. A table longer than 256 entries makes Array.Copy throw.
    /// </summary>
    public static void resetMapping()
    {
        System.Array.Copy(g_e, 0, m_e, 0, m_e.Length);
        System.Array.Copy(g_d, 0, m_d, 0, m_d.Length);
    }

    public void dumpArray(byte[] a)
    {
        for (int i = 1; i < a.Length; i++)
        {
        }
    }

    /// <summary>
    /// Splits a byte into its high and low nibble: 0xA7 gives rst = {0x0A, 0x07}.
    /// </summary>
    public static void bit8to4(byte n, byte[] rst)
    {
        rst[0] = (byte)(n >> 4);
        rst[1] = (byte)(n & 0xF);
    }

    /// <summary>
    /// Inverse of bit8to4 when both inputs are below 16: (0x0A, 0x07) gives 0xA7.
    /// </summary>
    public static byte bit4to8(byte n1, byte n2)
    {
        return (byte)((n1 << 4) + n2);
    }

    /// <summary>
    /// Doubles the length, high nibble first, so the result always has even length: {0xA7, 0x3C}
    /// becomes {0xA, 0x7, 0x3, 0xC}.
    /// </summary>
    public static byte[] bit8_to_bit4array(byte[] dat)
    {
        byte[] arr = new byte[dat.Length * 2];
        byte[] pair = new byte[2];
        for (int i = 0; i < dat.Length; i++)
        {
            bit8to4(dat[i], pair);
            arr[i * 2] = pair[0];
            arr[i * 2 + 1] = pair[1];
        }
        return arr;
    }

    /// <summary>
    /// Reads dat two nibbles at a time, so dat needs even length and rst needs at least dat.Length
    /// / 2 slots.
    /// </summary>
    public static void bit4_to_bit8array(byte[] dat, byte[] rst)
    {
        for (int i = 0; i < dat.Length; i += 2)
        {
            rst[i >> 1] = bit4to8(dat[i], dat[i + 1]);
        }
    }

    public static byte[] bit4_to_bit8array(byte[] dat)
    {
        byte[] arr = new byte[dat.Length >> 1];
        bit4_to_bit8array(dat, arr);
        return arr;
    }

    /// <summary>
    /// Walks overlapping pairs (0,1), (1,2)…, so each step sees the nibble the previous step just
    /// rewrote. Each pair is XORed with the next two key nibbles, looked up in m_e and split back.
    /// Key nibbles are used two at a time and wrap, so key needs even length; nibble arrays always
    /// have it. Empty dat throws on the final step.
    /// </summary>
    public static void _4bit_encode(byte[] dat, byte[] key)
    {
        byte[] pair = new byte[2];
        int keyIndex = 0;
        for (int i = 0; i < dat.Length - 1; i++)
        {
            bit8to4(m_e[bit4to8((byte)(dat[i] ^ key[keyIndex]), (byte)(dat[i + 1] ^ key[keyIndex + 1]))], pair);
            dat[i] = pair[0];
            dat[i + 1] = pair[1];
            keyIndex += 2;
            if (keyIndex >= key.Length)
            {
                keyIndex = 0;
            }
        }
        // Closes the chain by pairing the last nibble with the first. For 6 data nibbles and an
        // 8-nibble key, the loop uses key offsets 0,2,4,6,0 and this step uses 2.
        bit8to4(m_e[bit4to8((byte)(dat[dat.Length - 1] ^ key[keyIndex]), (byte)(dat[0] ^ key[keyIndex + 1]))], pair);
        dat[dat.Length - 1] = pair[0];
        dat[0] = pair[1];
    }

    /// <summary>
    /// Reverses _4bit_encode step by step from the end, using m_d. This only restores the data if
    /// m_d maps each m_e output back to its input.
    /// </summary>
    public static void _4bit_decode(byte[] dat, byte[] key)
    {
        byte[] pair = new byte[2];
        // Recomputes where encoding stopped: after len-1 steps of 2, the offset is 2(len-1) mod
        // key.Length. For 6 nibbles and an 8-nibble key this is 10 % 8 = 2, matching the trace in
        // _4bit_encode.
        int index = ((dat.Length << 1) - 2) % key.Length;
        bit8to4(m_d[bit4to8(dat[dat.Length - 1], dat[0])], pair);
        dat[dat.Length - 1] = (byte)(pair[0] ^ key[index]);
        dat[0] = (byte)(pair[1] ^ key[index + 1]);
        // Walks the pairs backwards and steps the key offset back by 2, wrapping to the last pair.
        // This undoes each encode step in reverse order.
        for (int i = dat.Length - 2; i >= 0; i--)
        {
            index -= 2;
            if (index < 0)
            {
                index = key.Length - 2;
            }
            bit8to4(m_d[bit4to8(dat[i], dat[i + 1])], pair);
            dat[i] = (byte)(pair[0] ^ key[index]);
            dat[i + 1] = (byte)(pair[1] ^ key[index + 1]);
        }
    }

    /// <summary>
    /// Runs two keyed passes over the data, then encodes the key using the ciphertext nibbles as
    /// its key, and writes both back. The caller's key array therefore changes on every call.
    /// </summary>
    public static void encode2(byte[] dat, byte[] key)
    {
        byte[] mdat = bit8_to_bit4array(dat);
        byte[] mkey = bit8_to_bit4array(key);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mkey, mdat);
        bit4_to_bit8array(mdat, dat);
        bit4_to_bit8array(mkey, key);
    }

    /// <summary>
    /// Recovers the data with the key exactly as passed. It also replaces the key the same way
    /// encode2 does, so both sides end holding the same next key.
    /// </summary>
    public static void decode2(byte[] dat, byte[] key)
    {
        byte[] mdat = bit8_to_bit4array(dat);
        byte[] mkey = bit8_to_bit4array(key);
        byte[] tmpkey = bit8_to_bit4array(key);
        // Uses mdat while it still holds the ciphertext, matching what encode2 used. Moving this
        // after the decode passes would derive a different key.
        _4bit_encode(tmpkey, mdat);
        bit4_to_bit8array(tmpkey, key);
        _4bit_decode(mdat, mkey);
        _4bit_decode(mdat, mkey);
        bit4_to_bit8array(mdat, dat);
    }

    /// <summary>
    /// Same scheme as encode2 with three data passes; decode3 must match the pass count.
    /// </summary>
    public static void encode3(byte[] dat, byte[] key)
    {
        byte[] mdat = bit8_to_bit4array(dat);
        byte[] mkey = bit8_to_bit4array(key);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mkey, mdat);
        bit4_to_bit8array(mdat, dat);
        bit4_to_bit8array(mkey, key);
    }

    public static void decode3(byte[] dat, byte[] key)
    {
        byte[] mdat = bit8_to_bit4array(dat);
        byte[] mkey = bit8_to_bit4array(key);
        byte[] tmpkey = bit8_to_bit4array(key);
        _4bit_encode(tmpkey, mdat);
        bit4_to_bit8array(tmpkey, key);
        _4bit_decode(mdat, mkey);
        _4bit_decode(mdat, mkey);
        _4bit_decode(mdat, mkey);
        bit4_to_bit8array(mdat, dat);
    }

    /// <summary>
    /// Three passes with the key left untouched, so a fixed key such as promo_pass stays valid
    /// across calls.
    /// </summary>
    public static void encode3_nochangekey(byte[] dat, byte[] key)
    {
        byte[] mdat = bit8_to_bit4array(dat);
        byte[] mkey = bit8_to_bit4array(key);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mdat, mkey);
        _4bit_encode(mdat, mkey);
        bit4_to_bit8array(mdat, dat);
    }

    public static void decode3_nochangekey(byte[] dat, byte[] key)
    {
        byte[] mdat = bit8_to_bit4array(dat);
        byte[] mkey = bit8_to_bit4array(key);
        _4bit_decode(mdat, mkey);
        _4bit_decode(mdat, mkey);
        _4bit_decode(mdat, mkey);
        bit4_to_bit8array(mdat, dat);
    }

    /// <summary>
    /// Keeps only the low 24 bits, little-endian: 0x123456 gives {0x56, 0x34, 0x12}, and any top
    /// byte is dropped.
    /// </summary>
    private static byte[] _int2byte(uint code)
    {
        byte[] arr = new byte[3];
        uint mask = 0xFF;
        for (int i = 0; i < 3; i++)
        {
            arr[i] = (byte)((((ulong)(mask & code)) >> (i * 8)));
            mask = mask << 8;
        }
        return arr;
    }

    /// <summary>
    /// Inverse of _int2byte for a 3-byte array, giving a value below 0x1000000.
    /// </summary>
    private static uint _byte2int(byte[] b)
    {
        return (uint)((((b[2] << 0x10) + (b[1] << 8)) + b[0]));
    }

    /// <summary>
    /// Encodes the low 24 bits of code. The result is always exactly six lowercase hex digits
    /// because x6 pads and the value fits in 24 bits.
    /// </summary>
    public static string promo_encode(uint code)
    {
        byte[] dat = _int2byte(code);
        encode3_nochangekey(dat, promo_pass);
        code = _byte2int(dat);
        return code.ToString("x6");
    }

    /// <summary>
    /// Returns 0 for strings shorter than six characters and for any parse failure, such as non-hex
    /// text or more than eight hex digits.
    /// </summary>
    public static uint promo_decode(string strcode)
    {
        if (strcode.Length < 6)
        {
            return 0;
        }
        try
        {
            // Eight-digit values above 0x7FFFFFFF parse as negative ints and are cast back to
            // their bit pattern. Only the low 24 bits then reach the decoder.
            uint value = (uint)int.Parse(strcode, System.Globalization.NumberStyles.HexNumber);
            byte[] mdat = _int2byte(value);
            decode3_nochangekey(mdat, promo_pass);
            return _byte2int(mdat);
        }
        catch (System.Exception)
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads two characters per byte, so an odd trailing character is ignored: "a1b" gives {0xA1}.
    /// Strings of length 0 or 1, or any bad pair, give null.
    /// </summary>
    public static byte[] hexArrayFromStr(string str)
    {
        if (str.Length <= 1)
        {
            return null;
        }
        byte[] dat = new byte[str.Length >> 1];
        try
        {
            for (int i = 0; i < dat.Length; i++)
            {
                dat[i] = byte.Parse(str.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber);
            }
        }
        catch (System.Exception)
        {
            dat = null;
        }
        return dat;
    }

    /// <summary>
    /// XOR of all bytes; an empty array gives 0.
    /// </summary>
    public static byte genGifeCodeCheckSum(byte[] dat)
    {
        byte sum = 0;
        for (int i = 0; i < dat.Length; i++)
        {
            sum = (byte)(sum ^ dat[i]);
        }
        return sum;
    }

    /// <summary>
    /// Expects exactly 12 hex digits (6 bytes) followed by suffix characters. The suffix characters
    /// are stripped without being examined.
    /// </summary>
    public static bool chkGiftCoupon(string strcode, int suffix = 0)
    {
        if (strcode.Length != 12 + suffix)
        {
            return false;
        }
        string str = strcode.Substring(0, strcode.Length - suffix);
        byte[] dat = hexArrayFromStr(str);
        if (dat == null)
        {
            return false;
        }
        // After decoding, byte 5 holds the checksum. It is zeroed before recomputing so the XOR
        // covers only bytes 0 to 4.
        decode3_nochangekey(dat, passForGiftCode);
        byte checksum = dat[5];
        dat[5] = 0;
        if (checksum == genGifeCodeCheckSum(dat))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Working substitution table used by every encode pass, indexed by a full byte.
    /// </summary>
    private static byte[] m_e = new byte[] {
        63, 131, 182, 32, 183, 192, 17, 202, 205, 232, 233, 187, 94, 8, 51, 115,
        127, 15, 30, 72, 136, 200, 114, 203, 234, 195, 0, 67, 14, 71, 125, 48,
        211, 196, 38, 54, 235, 20, 177, 236, 66, 107, 239, 176, 101, 84, 229, 40,
        240, 4, 145, 154, 82, 174, 133, 87, 98, 241, 2, 52, 83, 206, 220, 222,
        166, 191, 244, 245, 246, 172, 247, 249, 121, 62, 100, 31, 96, 250, 19, 7,
        36, 18, 86, 22, 73, 132, 65, 201, 129, 214, 209, 130, 221, 238, 13, 204,
        3, 42, 146, 123, 198, 74, 91, 138, 162, 213, 237, 128, 230, 243, 75, 248,
        85, 92, 108, 140, 56, 210, 251, 252, 103, 37, 231, 253, 254, 135, 242, 53,
        227, 255, 43, 39, 97, 113, 21, 156, 165, 173, 185, 186, 12, 41, 11, 171,
        80, 139, 142, 1, 25, 29, 35, 70, 78, 24, 106, 116, 58, 47, 60, 118,
        119, 120, 143, 144, 149, 155, 161, 167, 169, 27, 180, 99, 181, 44, 109, 168,
        160, 179, 184, 190, 141, 28, 46, 207, 10, 45, 159, 50, 76, 23, 178, 208,
        9, 216, 217, 199, 219, 16, 33, 59, 57, 5, 89, 95, 122, 77, 134, 147,
        150, 110, 151, 153, 158, 88, 61, 104, 157, 188, 194, 64, 90, 117, 197, 102,
        79, 124, 163, 137, 175, 6, 189, 148, 81, 105, 212, 218, 223, 26, 193, 215,
        224, 225, 93, 152, 49, 170, 68, 112, 126, 55, 69, 111, 164, 226, 228, 34
     };
    /// <summary>
    /// Working table used by every decode pass.
    /// </summary>
    private static byte[] m_d = new byte[] {
        26, 147, 58, 96, 49, 201, 229, 79, 13, 192, 184, 142, 140, 94, 28, 17,
        197, 6, 81, 78, 37, 134, 83, 189, 153, 148, 237, 169, 181, 149, 18, 75,
        3, 198, 255, 150, 80, 121, 34, 131, 47, 141, 97, 130, 173, 185, 182, 157,
        31, 244, 187, 14, 59, 127, 35, 249, 116, 200, 156, 199, 158, 214, 73, 0,
        219, 86, 40, 27, 246, 250, 151, 29, 19, 84, 101, 110, 188, 205, 152, 224,
        144, 232, 52, 60, 45, 112, 82, 55, 213, 202, 220, 102, 113, 242, 12, 203,
        76, 132, 56, 171, 74, 44, 223, 120, 215, 233, 154, 41, 114, 174, 209, 251,
        247, 133, 22, 15, 155, 221, 159, 160, 161, 72, 204, 99, 225, 30, 248, 16,
        107, 88, 91, 1, 85, 54, 206, 125, 20, 227, 103, 145, 115, 180, 146, 162,
        163, 50, 98, 207, 231, 164, 208, 210, 243, 211, 51, 165, 135, 216, 212, 186,
        176, 166, 104, 226, 252, 136, 64, 167, 175, 168, 245, 143, 69, 137, 53, 228,
        43, 38, 190, 177, 170, 172, 2, 4, 178, 138, 139, 11, 217, 230, 179, 65,
        5, 238, 218, 25, 33, 222, 100, 195, 21, 87, 7, 23, 95, 8, 61, 183,
        191, 90, 117, 32, 234, 105, 89, 239, 193, 194, 235, 196, 62, 92, 63, 236,
        240, 241, 253, 128, 254, 46, 108, 122, 9, 10, 24, 36, 39, 106, 93, 42,
        48, 57, 126, 109, 66, 67, 68, 70, 111, 71, 77, 118, 119, 123, 124, 129
     };
    /// <summary>
    /// Holds the same values as m_e, kept so resetMapping can restore the working table.
    /// </summary>
    private static byte[] g_e = new byte[] {
        63, 131, 182, 32, 183, 192, 17, 202, 205, 232, 233, 187, 94, 8, 51, 115,
        127, 15, 30, 72, 136, 200, 114, 203, 234, 195, 0, 67, 14, 71, 125, 48,
        211, 196, 38, 54, 235, 20, 177, 236, 66, 107, 239, 176, 101, 84, 229, 40,
        240, 4, 145, 154, 82, 174, 133, 87, 98, 241, 2, 52, 83, 206, 220, 222,
        166, 191, 244, 245, 246, 172, 247, 249, 121, 62, 100, 31, 96, 250, 19, 7,
        36, 18, 86, 22, 73, 132, 65, 201, 129, 214, 209, 130, 221, 238, 13, 204,
        3, 42, 146, 123, 198, 74, 91, 138, 162, 213, 237, 128, 230, 243, 75, 248,
        85, 92, 108, 140, 56, 210, 251, 252, 103, 37, 231, 253, 254, 135, 242, 53,
        227, 255, 43, 39, 97, 113, 21, 156, 165, 173, 185, 186, 12, 41, 11, 171,
        80, 139, 142, 1, 25, 29, 35, 70, 78, 24, 106, 116, 58, 47, 60, 118,
        119, 120, 143, 144, 149, 155, 161, 167, 169, 27, 180, 99, 181, 44, 109, 168,
        160, 179, 184, 190, 141, 28, 46, 207, 10, 45, 159, 50, 76, 23, 178, 208,
        9, 216, 217, 199, 219, 16, 33, 59, 57, 5, 89, 95, 122, 77, 134, 147,
        150, 110, 151, 153, 158, 88, 61, 104, 157, 188, 194, 64, 90, 117, 197, 102,
        79, 124, 163, 137, 175, 6, 189, 148, 81, 105, 212, 218, 223, 26, 193, 215,
        224, 225, 93, 152, 49, 170, 68, 112, 126, 55, 69, 111, 164, 226, 228, 34
     };
    /// <summary>
    /// Holds the same values as m_d, copied back by resetMapping.
    /// </summary>
    private static byte[] g_d = new byte[] {
        26, 147, 58, 96, 49, 201, 229, 79, 13, 192, 184, 142, 140, 94, 28, 17,
        197, 6, 81, 78, 37, 134, 83, 189, 153, 148, 237, 169, 181, 149, 18, 75,
        3, 198, 255, 150, 80, 121, 34, 131, 47, 141, 97, 130, 173, 185, 182, 157,
        31, 244, 187, 14, 59, 127, 35, 249, 116, 200, 156, 199, 158, 214, 73, 0,
        219, 86, 40, 27, 246, 250, 151, 29, 19, 84, 101, 110, 188, 205, 152, 224,
        144, 232, 52, 60, 45, 112, 82, 55, 213, 202, 220, 102, 113, 242, 12, 203,
        76, 132, 56, 171, 74, 44, 223, 120, 215, 233, 154, 41, 114, 174, 209, 251,
        247, 133, 22, 15, 155, 221, 159, 160, 161, 72, 204, 99, 225, 30, 248, 16,
        107, 88, 91, 1, 85, 54, 206, 125, 20, 227, 103, 145, 115, 180, 146, 162,
        163, 50, 98, 207, 231, 164, 208, 210, 243, 211, 51, 165, 135, 216, 212, 186,
        176, 166, 104, 226, 252, 136, 64, 167, 175, 168, 245, 143, 69, 137, 53, 228,
        43, 38, 190, 177, 170, 172, 2, 4, 178, 138, 139, 11, 217, 230, 179, 65,
        5, 238, 218, 25, 33, 222, 100, 195, 21, 87, 7, 23, 95, 8, 61, 183,
        191, 90, 117, 32, 234, 105, 89, 239, 193, 194, 235, 196, 62, 92, 63, 236,
        240, 241, 253, 128, 254, 46, 108, 122, 9, 10, 24, 36, 39, 106, 93, 42,
        48, 57, 126, 109, 66, 67, 68, 70, 111, 71, 77, 118, 119, 123, 124, 129
     };
    /// <summary>
    /// Fixed key for promo codes. It is used only through the no-change-key codecs, so it is never
    /// modified.
    /// </summary>
    private static byte[] promo_pass = new byte[] { 0x01, 0x02, 0x03, 0x04 };
    /// <summary>
    /// Public and mutable key for gift coupons. The check in chkGiftCoupon decodes with the
    /// no-change-key variant, so passing this array there leaves it unchanged.
    /// </summary>
    public static byte[] passForGiftCode = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b };
}
