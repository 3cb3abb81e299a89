using System.Collections.Generic;
using Xunit;

namespace CodexLauncher.Tests
{
    public class TopupTests
    {
        [Fact]
        public void PaymentMethodsAmountAndAnUnpaidPaymentComeFromTheRelay()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay("--user alice:password123"))
            using (var launcher = new Launcher())
            {
                launcher.Login(relay);
                var mark = launcher.Send(new { action = "open-topup" });
                var info = (Dictionary<string, object>)launcher.WaitFor(mark, "topup-info")["info"];
                Assert.Equal(2, ((object[])info["pay_methods"]).Length);

                // The relay rate of 7.3 gives 100 × 7.3 = 730.00, and 10% off that is 657.
                mark = launcher.Send(new { action = "calculate-topup", amount = "100", method = "alipay" });
                var total = launcher.WaitFor(mark, "calculate-total");
                Assert.Equal("657", total["total"]);
                Assert.Equal("730.00", total["original"]);
                Assert.Contains("10% OFF", (string)total["discount"]);

                mark = launcher.Send(new { action = "create-topup-payment", amount = "20", method = "wxpay", channel = 1, channelCode = "" });
                var created = launcher.WaitFor(mark, "topup-payment");
                var payment = (Dictionary<string, object>)created["payment"];
                Assert.Equal(true, created["ok"]);
                // 20 × 7.3 = 146.00, so this order gets no discount.
                Assert.Equal("146.00", created["total"]);
                Assert.Equal("UNPAID", payment["status"]);
                Assert.StartsWith(relay.BaseUrl + "/pay/submit.php?", (string)payment["tokenPaymentUrl"]);
                // The payment link must carry the shop serial as its out_trade_no.
                Assert.Contains("out_trade_no=" + created["shopSn"], (string)payment["tokenPaymentUrl"]);
                launcher.WaitForLog(mark, "支付窗口已打开");
            }
        }

        [Fact]
        public void AZeroAmountIsRefusedBeforeAnyOrder()
        {
            TestEnv.FreshAppData();
            using (var relay = new Relay("--user alice:password123"))
            using (var launcher = new Launcher())
            {
                launcher.Login(relay);
                var mark = launcher.Send(new { action = "calculate-topup", amount = "0", method = "alipay" });
                Assert.Equal("请输入有效的充值金额。", launcher.WaitFor(mark, "calculate-total")["message"]);
                // A zero amount must be refused with ok false instead of a payment being created.
                mark = launcher.Send(new { action = "create-topup-payment", amount = "0", method = "alipay", channel = 1, channelCode = "" });
                Assert.Equal(false, launcher.WaitFor(mark, "topup-payment")["ok"]);
            }
        }
    }
}
