/*
 * Checks promo codes and gift coupons by behaviour alone: round trips, malformed input and refused
 * coupons.
 */
using Xunit;

// Promo codes and gift coupons (xd_csm): behaviour only; its tables and keys stay undecoded.
public class XdCsmTests
{
    [Fact]
    public void PromoCodesRoundTripThroughSixHexDigits()
    {
        // Runs from 0 to 0xFFFFFF, the full range that six hex digits hold.
        foreach (uint value in new uint[] { 0, 1, 255, 4096, 123456, 0xFFFFFF })
        {
            string code = xd_csm.promo_encode(value);
            Assert.Matches("^[0-9a-f]{6}$", code);
            Assert.Equal(value, xd_csm.promo_decode(code));
        }
        Assert.NotEqual(xd_csm.promo_encode(1), xd_csm.promo_encode(2));
    }

    [Fact]
    public void MalformedPromoCodesDecodeToZero()
    {
        // Short input and non-hex input both give 0, the same result as a valid code for 0.
        Assert.Equal(0u, xd_csm.promo_decode("12ab"));
        Assert.Equal(0u, xd_csm.promo_decode("zzzzzz"));
    }

    [Fact]
    public void GiftCouponsOfWrongLengthTextOrChecksumAreRefused()
    {
        Assert.False(xd_csm.chkGiftCoupon("0123456789a"));
        Assert.False(xd_csm.chkGiftCoupon("0123456789abc"));
        Assert.False(xd_csm.chkGiftCoupon("0123456789zz"));
        Assert.False(xd_csm.chkGiftCoupon("0123456789abc", 2));
        // Twelve lowercase hex digits are still refused, so the right length and alphabet alone
        // don't pass.
        Assert.False(xd_csm.chkGiftCoupon("a1b2c3d4e5f6"));
    }
}
