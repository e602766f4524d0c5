using RenbeMex.Forms;
using Xunit;

namespace RenbeMex.Tests;

/// <summary>Sign-in, new account, password recovery and change, sign-out.</summary>
public class AccountTests : AppTest
{
    public AccountTests(Backend backend) : base(backend)
    {
    }

    [Fact]
    public void SignIn_ShowsErrors_ThenSwitchesTheMenu_AndRemembersTheName()
    {
        Phone.Go("//LoginPage");
        See("[LoginButton]");
        // The messages come in turn: empty username, then empty password, then the refusal of a
        // wrong password, since Login finds no user matching both name or e-mail and password and
        // answers 401.
        Phone.Tap("LoginButton");
        See("يرجى إدخال اسم المستخدم أو البريد الإلكتروني");
        Phone.Type("UsernameEntry", "ahmad@mail.example");
        Phone.Tap("LoginButton");
        See("يرجى إدخال كلمة المرور");
        Phone.Type("PasswordEntry", "wrong1");
        Phone.Tap("LoginButton");
        See("اسم المستخدم أو كلمة المرور غير صحيحة");

        See("[PasswordEntry] (كلمة المرور) *hidden*");
        Phone.Tap("TogglePasswordIcon");
        Phone.Type("PasswordEntry", "secret1");
        See("[PasswordEntry] secret1");
        SeeNot("secret1 *hidden*");
        Phone.Tap("LoginButton");
        Wait(() => Phone.Flyout().Contains("//LogoutRoute"));
        var flyout = Phone.Flyout();
        Assert.Contains("//MyAd", flyout);
        Assert.Contains("//MyAccount", flyout);
        Assert.DoesNotContain("//LoginPage", flyout);

        // After signing out, the login page must still show the e-mail typed earlier.
        Phone.Go("//LogoutRoute");
        Wait(() => Phone.Flyout().Contains("//LoginPage"));
        Phone.Go("//LoginPage");
        See("[UsernameEntry] ahmad@mail.example");
    }

    [Fact]
    public void SignOut_AsksFirst_AndEndsTheSession()
    {
        SignIn("ahmad", "secret1");
        // The count is read first because earlier tests of the collection leave their sessions in
        // the shared store.
        var sessions = Backend.Store.Sessions.Count;
        Phone.AnswerYes = false;
        Phone.Go("//LogoutRoute");
        Wait(() => Phone.Alerts.Contains("تسجيل خروج: هل أنت متأكد من تسجيل الخروج؟"));
        Assert.Contains("//MyAccount", Phone.Flyout());

        Phone.AnswerYes = true;
        Phone.Go("//LogoutRoute");
        Wait(() => !Phone.Flyout().Contains("//MyAccount"));
        // Logout removes just this session's key from Store.Sessions, so the count falls by
        // exactly one.
        Assert.Equal(sessions - 1, Backend.Store.Sessions.Count);
        Assert.IsType<MainPage>(Phone.CurrentPage);
    }

    [Fact]
    public void NewAccount_ShowsTheResultOfEachCode_AndTheTermsOpen()
    {
        Phone.Go("//NewAccount");
        See("[CreateAccountButton]");
        Phone.Tap("أوافق على الشروط والأحكام");
        Wait(() => Phone.Opened.Contains("https://app-terms.example/Agreement"));

        Fill("ahmad", "fresh@mail.example", "secret2", "secret2");
        Phone.Tap("CreateAccountButton");
        See("اسم المستخدم موجود بالفعل. الرجاء اختيار اسم آخر.");
        Fill("freshuser", "AHMAD@mail.example", "secret2", "secret2");
        Phone.Tap("CreateAccountButton");
        See("البريد الإلكتروني مسجل بالفعل.");
        // The server stores Email as sent, so the lower-case address asserted below means the app
        // lowers it before sending.
        Fill("freshuser", "Fresh@Mail.example", "secret2", "secret2");
        Phone.Tap("CreateAccountButton");
        Wait(() => Phone.CurrentPage is LoginPage);
        Assert.Contains("نجاح: تم إنشاء الحساب بنجاح!", Phone.Alerts);
        var user = Backend.Store.Users.Single(u => u.Username == "freshuser");
        Assert.Equal("fresh@mail.example", user.Email);
        Assert.False(Backend.Store.Ads.Single(a => a.UserId == user.UserId).Show);
    }

    [Fact]
    public void NewAccount_ValidatesEachFieldInTurn()
    {
        Phone.Go("//NewAccount");
        See("[CreateAccountButton]");
        // Each row breaks one rule and keeps the earlier ones, showing the order of checks: "ab"
        // has 2 letters, under the minimum of 3; "12345" has 5, under 6.
        var cases = new (string User, string Email, string Password, string Confirm, string Message)[]
        {
            ("", "a@b.example", "secret2", "secret2", "الرجاء إدخال اسم المستخدم"),
            ("ab", "a@b.example", "secret2", "secret2", "اسم المستخدم يجب أن يكون 3 أحرف على الأقل"),
            ("abc", "", "secret2", "secret2", "الرجاء إدخال البريد الإلكتروني"),
            ("abc", "not-mail", "secret2", "secret2", "البريد الإلكتروني غير صالح"),
            ("abc", "a@b.example", "12345", "12345", "كلمة المرور يجب أن تكون 6 أحرف على الأقل"),
            ("abc", "a@b.example", "secret2", "secret3", "كلمتا المرور غير متطابقتين"),
        };
        foreach (var c in cases)
        {
            Fill(c.User, c.Email, c.Password, c.Confirm);
            Phone.Tap("CreateAccountButton");
            See($"[ErrorMessage] {c.Message}");
        }
        // Fill ticks the terms box and the next tap unticks it, leaving only the terms rule unmet.
        Fill("abc", "a@b.example", "secret2", "secret2");
        Phone.Tap("TermsCheckBox");
        Phone.Tap("CreateAccountButton");
        See("[ErrorMessage] يجب الموافقة على الشروط والأحكام");
        // Return in the confirmation field submits too, and leaves the terms to the user.
        Phone.Enter("ConfirmPasswordEntry");
        SeeNot("[TermsCheckBox] [x]");
        Assert.DoesNotContain(Backend.Store.Users, u => u.Username == "abc");
    }

    private void Fill(string username, string email, string password, string confirm)
    {
        Phone.Type("UsernameEntry", username);
        Phone.Type("FirstNameEntry", "سامي");
        Phone.Type("LastNameEntry", "حداد");
        Phone.Type("EmailEntry", email);
        Phone.Type("PasswordEntry", password);
        Phone.Type("ConfirmPasswordEntry", confirm);
        // Ticks the box only while it shows unticked, so repeated calls keep it ticked instead of
        // toggling it.
        if (Phone.Screen().Contains("[TermsCheckBox] [ ]")) Phone.Tap("TermsCheckBox");
    }

    [Fact]
    public void Recovery_RefusesUnknownMail_AndSendsTheLink()
    {
        var user = Backend.NewUser();
        Phone.Go("//RecoveryPassword");
        See("[SendRecoveryButton]");
        Phone.Type("EmailEntry", "nobody@mail.example");
        Phone.Tap("SendRecoveryButton");
        See("البريد الإلكتروني غير مسجل في النظام");

        Phone.Type("EmailEntry", user.Email);
        Phone.Tap("SendRecoveryButton");
        See("[SuccessMessage] تم إرسال رابط الاستعادة إلى بريدك الإلكتروني");
        Assert.Contains(user.UserId, Backend.Store.RecoveryKeys.Values);
    }

    [Fact]
    public void NewPasswordFromLink_RefusesBadInput_ThenSetsIt_AndItSignsIn()
    {
        var user = Backend.NewUser();
        Backend.Store.RecoveryKeys["key1" + user.UserId] = user.UserId;
        // The label must show key1 and the id only, so the app takes the k value and stops before
        // the lang parameter.
        Phone.Link($"https://ads.example/recovery?k=key1{user.UserId}&lang=ar");
        See($"[RecoveryKeyLabel] مفتاح الاستعادة: key1{user.UserId}");

        Phone.Type("NewPasswordEntry", "12345");
        Phone.Type("ConfirmPasswordEntry", "12345");
        Phone.Tap("SetPasswordButton");
        See("كلمة المرور يجب أن تكون على الأقل 6 أحرف");
        Phone.Type("NewPasswordEntry", "newpass1");
        Phone.Tap("SetPasswordButton");
        See("كلمتا المرور غير متطابقتين");

        Phone.Type("ConfirmPasswordEntry", "newpass1");
        Phone.Tap("SetPasswordButton");
        Wait(() => Phone.CurrentPage is LoginPage);
        // user is the object held in Store.Users, so it shows what SetNewPassword wrote; that call
        // also removes the key.
        Assert.Equal("newpass1", user.Password);
        Assert.DoesNotContain(user.UserId, Backend.Store.RecoveryKeys.Values);
        SignIn(user.Username, "newpass1");
    }

    [Fact]
    public void ChangePassword_KeepsTheFormUsableOnErrors_AndChangesIt()
    {
        var user = Backend.NewUser();
        SignIn(user.Username, "secret1");
        Phone.Go("//MyAccount");
        See("[ChangePasswordButton]");
        Phone.Tap("ChangePasswordButton");
        See("الرجاء إدخال كلمة المرور الحالية");
        SeeNot("(loading)");

        Phone.Type("CurrentPasswordEntry", "wrong1");
        Phone.Type("NewPasswordEntry", "newpass1");
        Phone.Type("ConfirmPasswordEntry", "newpass1");
        // ChangePassword answers 0 when the old password differs, shown as the wrong-password
        // message; 1 means saved, -1 an unknown session key.
        Phone.Tap("ChangePasswordButton");
        See("كلمة المرور الحالية غير صحيحة");

        Phone.Type("CurrentPasswordEntry", "secret1");
        Phone.Tap("ChangePasswordButton");
        See("[SuccessMessage] تم تغيير كلمة المرور بنجاح");
        Assert.Equal("newpass1", user.Password);
    }
}
