// README's short example of xd_csm's promo codes and gift coupons: `dotnet run examples/xd_csm.cs`.
#:project ../src/Game.csproj
using System;

uint value = 123456;
string code = xd_csm.promo_encode(value);
Console.WriteLine($"promo {value} -> {code} -> {xd_csm.promo_decode(code)}");
Console.WriteLine($"malformed code \"12ab\" -> {xd_csm.promo_decode("12ab")} (refused)");
Console.WriteLine($"made-up coupon a1b2c3d4e5f6 valid: {xd_csm.chkGiftCoupon("a1b2c3d4e5f6")}");
