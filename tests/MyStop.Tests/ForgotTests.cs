/*
 * Covers the district contact links and the forgotten password and username requests. Each check
 * reads the alert a button press prints, and the Store's Mail list gets an entry only when details
 * are sent. Whether a request goes through depends on the email matching, the account not being
 * locked and the phone having logged in before.
 */
namespace MyStop.Tests;

/// <summary>Contacting the district, and the forgotten password and username.</summary>
public class ForgotTests
{
    /// <summary>
    /// The alert expected whenever a password is sent; both tests that send one reuse it.
    /// </summary>
    const string Sent = "[alert] My Stop: The requested Password information has been sent to the provided email address.";
    /// <summary>Jane logs in and out, so the phone is known, then fills in the forgot password page.</summary>
    static readonly string[] FillForgotPasswordAfterLogout =
        [.. LoginTests.LogInAsJane, "tab Setup", "tap btnLogout", "tap lblForgotUserPwd", "type entUsername jdoe", "type entEmailAddress jane.doe@example.com"];

    const string UsernameSent = "[alert] My Stop: The requested Username information has been sent to the provided email address.";

    [Fact]
    public async Task ContactLinksShowForADistrictWithContactsAndDialOrWrite()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. LoginTests.ChooseNorthValley, "tap lblDistrictContactInfo", "tap lblPhoneNumber", "tap lblEmailAddress"]);
        // A second phone on the same service picks Red River, whose login page must lack the
        // forgot and contact labels that North Valley shows.
        var redRiver = new Phone(service).Run("tap btnAllSchool", "select Red River", "tap btnOK");

        Assert.Contains("label lblForgotUserPwd: Forgot Username/Password\nlabel lblDistrictContactInfo: Contact School District", screen.After("tap btnOK"));
        Assert.Contains("label lblPhoneNumber: 612-555-0100", screen.After("tap lblDistrictContactInfo"));
        Assert.Contains("[dialer] calling 612-555-0100", screen.After("tap lblPhoneNumber"));
        Assert.Contains("[email] new message to transportation@northvalley.example", screen.After("tap lblEmailAddress"));
        Assert.Contains("label lblDistrictName: Red River Valley Schools", redRiver.After("tap btnOK"));
        Assert.DoesNotContain("lblForgotUserPwd", redRiver.After("tap btnOK"));
        Assert.DoesNotContain("lblDistrictContactInfo", redRiver.After("tap btnOK"));
    }

    [Fact]
    public async Task ForgotPasswordRefusesWhatTheServiceCannotRelease()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([
            .. LoginTests.ChooseNorthValley,
            "tap lblForgotUserPwd",
            "tap btnOK",
            "type entUsername jdoe",
            "type entEmailAddress someone@example.com",
            "tap btnOK",
            "type entEmailAddress jane.doe@example.com",
            "tap btnOK",
            "type entUsername locked1",
            "type entEmailAddress locked.parent@example.com",
            "tap btnOK"]);

        // Occurrence 1 of tap btnOK is the district choice inside ChooseNorthValley, so the form's
        // presses count from 2: empty fields, jdoe with the wrong email, jdoe with the right email
        // on a phone that never logged in, then the locked account.
        Assert.Contains("[alert] My Stop: Username and Email Address fields are required", screen.After("tap btnOK", 2));
        Assert.Contains("[alert] My Stop: Password could not be retrieved based on the information provided.", screen.After("tap btnOK", 3));
        Assert.Contains("[alert] My Stop: For security reasons, password cannot be released to an unregistered My Stop device.", screen.After("tap btnOK", 4));
        Assert.Contains("[alert] My Stop: Your user account is locked and the requested information could not be retrieved.", screen.After("tap btnOK", 5));
        // None of the refusals may send mail.
        Assert.Empty(service.Store.Mail);
    }

    [Fact]
    public async Task ForgotPasswordAndUsernameAreSentForAPhoneThatLoggedIn()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([
            .. FillForgotPasswordAfterLogout,
            "tap btnOK",
            "tap lblForgetUsername",
            "tap btnOK",
            "type entEmailAddress nobody@example.com",
            "tap btnOK",
            "type entEmailAddress jane.doe@example.com",
            "tap btnOK"]);

        // As above, occurrence 1 is the district choice. Press 2 sends the password, 3 is the
        // empty username form, 4 uses an unknown email and 5 uses Jane's own.
        Assert.Contains(Sent, screen.After("tap btnOK", 2));
        Assert.Contains("[alert] My Stop: Email Address is a required field", screen.After("tap btnOK", 3));
        Assert.Contains("[alert] My Stop: Username could not be retrieved based on the information provided.", screen.After("tap btnOK", 4));
        Assert.Contains(UsernameSent, screen.After("tap btnOK", 5));
        // Only the two successful requests reach Mail, in the order they were made.
        Assert.Equal(["password to jane.doe@example.com", "username to jane.doe@example.com"], service.Store.Mail.Select(m => m.What));
    }

    [Fact]
    public async Task ForgotPasswordAndUsernameFindTheDistrictAgainWhenItsServiceMoved()
    {
        await using var service = new Service();
        var northValley = service.Store.Districts.Single(d => d.Serial == "NVS-1001");
        // The district's Path is changed by Action steps, once after the form is filled and again
        // just before the username request, so each request goes out after the service has moved.
        var screen = new Phone(service).Run([
            .. FillForgotPasswordAfterLogout,
            (Action)(() => northValley.Path = "northvalley-new"),
            "tap btnOK",
            "tap lblForgetUsername",
            "type entEmailAddress jane.doe@example.com",
            (Action)(() => northValley.Path = "northvalley-newer"),
            "tap btnOK"]);

        Assert.Contains(Sent, screen.After("tap btnOK", 2));
        Assert.Contains(UsernameSent, screen.After("tap btnOK", 3));
        // Each request mails exactly once despite the moves.
        Assert.Equal(2, service.Store.Mail.Count);
    }
}
