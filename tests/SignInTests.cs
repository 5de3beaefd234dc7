/*
 * Takes the login form through its checks in order: no phone number, a requested code, no code
 * entered, a wrong code that must keep the record panel hidden, and finally the real code fetched
 * from the server, which must replace the login panel with the record panel.
 */
namespace SelroZo.DesktopRecorder.Tests;

public class SignInTests
{
    [Fact]
    public void SignsInWithTheSmsCodeAfterRejectingMissingAndWrongInput()
    {
        using var app = new App();
        app.Click("_requestOtpButton");
        Assert.Equal("شماره موبایل را وارد کن.", app.Text("_loginStatusLabel"));

        app.Type("_phoneBox", "09121111111");
        app.Click("_requestOtpButton");
        app.WaitForText("_loginStatusLabel", "کد ارسال شد");

        app.Click("_verifyOtpButton");
        Assert.Equal("کد تایید را وارد کن.", app.Text("_loginStatusLabel"));

        var code = Harness.SmsCode("09121111111");
        // Picks one of two fixed six-digit codes, whichever is sure to differ from the real code.
        app.Type("_otpBox", code == "000000" ? "111111" : "000000");
        app.Click("_verifyOtpButton");
        app.WaitForText("_loginStatusLabel", "کد تایید اشتباه است.");
        Assert.False(app.IsVisible("_recordPanel"));

        app.Type("_otpBox", code);
        app.Click("_verifyOtpButton");
        Harness.WaitUntil(() => app.IsVisible("_recordPanel"), 10, "the record panel did not show");
        Assert.False(app.IsVisible("_loginPanel"));
    }

}
