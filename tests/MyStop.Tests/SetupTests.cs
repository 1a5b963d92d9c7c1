/*
 * Drives the Setup tab on a Phone backed by an in-memory Service and checks both the screen text
 * and the Service's store afterwards. It covers the notification switches and their saving, a
 * district without notifications, the password rules in order, a password change across an expired
 * session, email checks and saving, and logout clearing the stored login. Several tests clear the
 * store's sessions mid-run with an Action, so the next server call meets no session.
 */
using System.Text.Json;

namespace MyStop.Tests;

/// <summary>The Setup tab: notification settings, password, email and logging out.</summary>
public class SetupTests
{
    /// <summary>
    /// Shared opening steps for every test here: Jane's login followed by the Setup tab.
    /// </summary>
    static readonly string[] OpenSetup = [.. LoginTests.LogInAsJane, "tab Setup"];

    [Fact]
    public async Task NotificationSwitchesShowTheSettingsAndSaveAChange()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([.. OpenSetup, "toggle swtStudentScan", "tab Map", "tab Setup"]);

        Assert.Contains("switch swtDelayedBus: on\nlabel lblStudentScan: Student Scan\nswitch swtStudentScan: off", screen.After("tab Setup"));
        Assert.Contains("switch swtStudentScan: on", screen.After("tab Setup", 2));
        // After the single toggle of the student scan switch, Jane's saved notification list in
        // the store must be exactly 3 then 1.
        Assert.Equal([3, 1], service.Store.Districts.SelectMany(d => d.Parents).Single(p => p.UserName == "jdoe").Notifications);
    }

    [Fact]
    public async Task ADistrictWithoutNotificationsSaysSoAndAFailedSaveIsTold()
    {
        await using var service = new Service();
        var redRiver = new Phone(service).Run("tap btnAllSchool", "select Red River", "tap btnOK", "type entUsername dberg", "type entPassword river2020", "tap btnLogin", "tab Setup");
        // Clearing the store's sessions just before the toggle makes the save meet no session, and
        // the alert checked below must report it.
        var failed = new Phone(service).Run([.. OpenSetup, (Action)service.Store.Sessions.Clear, "toggle swtStudentScan"]);

        Assert.Contains("label lblNotificationNotEnabled: Notifications are not enabled by the school district.", redRiver.After("tab Setup"));
        // A district without notifications must render no switch at all.
        Assert.DoesNotContain("switch", redRiver.After("tab Setup"));
        Assert.Contains("[alert] My Stop: Unable to save the notification settings.", failed.After("toggle swtStudentScan"));
    }

    [Fact]
    public async Task ChangePasswordChecksTheRulesThenTheNewPasswordLogsIn()
    {
        await using var service = new Service();
        var phone = new Phone(service);
        // Each submit fixes one mistake so the next rule is reached: empty fields, wrong current
        // password, mismatched confirmation, too short, a forbidden character, no special
        // character, then a valid change. The checks below read the text after each numbered
        // submit.
        var screen = phone.Run([
            .. OpenSetup,
            "tap lblChangePassword",
            "tap btnSubmit",
            "type entCurrentPassword wrong",
            "type entNewPassword a#bcdefg",
            "type entConfirmNewPassword a#bcdefh",
            "tap btnSubmit",
            "type entCurrentPassword pass1234",
            "tap btnSubmit",
            "type entNewPassword a#b",
            "type entConfirmNewPassword a#b",
            "tap btnSubmit",
            "type entNewPassword a#b<cdefg",
            "type entConfirmNewPassword a#b<cdefg",
            "tap btnSubmit",
            "type entNewPassword abcdefgh",
            "type entConfirmNewPassword abcdefgh",
            "tap btnSubmit",
            "type entNewPassword new#pass1",
            "type entConfirmNewPassword new#pass1",
            "tap btnSubmit",
            "tap btnCancel",
            "tap btnLogout",
            "type entUsername jdoe",
            "type entPassword new#pass1",
            "tap btnLogin"]);

        Assert.Contains("label PswdInfoLbl: * Password must be at least 6 characters long and shall have 1 special character(s).", screen.After("tap lblChangePassword"));
        Assert.Contains("[alert] My Stop: Password is a required field", screen.After("tap btnSubmit", 1));
        Assert.Contains("[alert] My Stop: The current password is not valid", screen.After("tap btnSubmit", 2));
        Assert.Contains("[alert] My Stop: Password does not match with the new password", screen.After("tap btnSubmit", 3));
        // The trailing [OK] shows that the short-password alert ends there, which sets it apart
        // from the longer alerts checked next.
        Assert.Contains("[alert] My Stop: New password must be at least 6 characters long [OK]", screen.After("tap btnSubmit", 4));
        Assert.Contains("[alert] My Stop: New password must be at least 6 characters long and shall not contain the following characters", screen.After("tap btnSubmit", 5));
        Assert.Contains("[alert] My Stop: New password must be at least 6 characters long and should have at least 1 special character(s)", screen.After("tap btnSubmit", 6));
        Assert.Contains("[alert] My Stop: Password changed successfully", screen.After("tap btnSubmit", 7));
        // Index 2 skips the login inside OpenSetup; reaching MapPage with new#pass1 shows the new
        // password was stored.
        Assert.Contains("== MapPage", screen.After("tap btnLogin", 2));
    }

    [Fact]
    public async Task AnExpiredSessionIsRenewedForAPasswordChangeAndARefusedChangeIsNotReportedAsDone()
    {
        await using var service = new Service();
        // The first submit meets a cleared session and must still succeed. The second runs after
        // Jane's LoginGUID in the store is replaced, and that refusal must be reported only as a
        // failure.
        var screen = new Phone(service).Run([
            .. OpenSetup,
            "tap lblChangePassword",
            "type entCurrentPassword pass1234",
            "type entNewPassword new#pass1",
            "type entConfirmNewPassword new#pass1",
            (Action)service.Store.Sessions.Clear,
            "tap btnSubmit",
            "type entCurrentPassword new#pass1",
            "type entNewPassword new#pass2",
            "type entConfirmNewPassword new#pass2",
            (Action)(() => service.Store.Districts.SelectMany(d => d.Parents).Single(p => p.UserName == "jdoe").LoginGUID = "another"),
            "tap btnSubmit"]);

        Assert.Contains("[alert] My Stop: Password changed successfully", screen.After("tap btnSubmit"));
        Assert.Contains("[alert] My Stop: Unable to change password.", screen.After("tap btnSubmit", 2));
        Assert.DoesNotContain("Password changed successfully", screen.After("tap btnSubmit", 2));
    }

    [Fact]
    public async Task EmailIsCheckedThenSavedAndShownNextTime()
    {
        await using var service = new Service();
        // The steps try an empty address, one without a domain, then a valid one saved across a
        // cleared session; reopening the dialog must show the stored address.
        var screen = new Phone(service).Run([
            .. OpenSetup,
            "tap lblAddEditEmail",
            "type entEmailAddress",
            "tap OK",
            "type entEmailAddress jane@",
            "tap OK",
            "type entEmailAddress jane@newmail.example",
            (Action)service.Store.Sessions.Clear,
            "tap OK",
            "tap Cancel",
            "tap lblAddEditEmail"]);

        Assert.Contains("entry entEmailAddress [Email Address]: jane.doe@example.com", screen.After("tap lblAddEditEmail"));
        Assert.Contains("[alert] My Stop: Email Address is a required field", screen.After("tap OK", 1));
        Assert.Contains("[alert] My Stop: Please enter a valid email address", screen.After("tap OK", 2));
        Assert.Contains("[alert] My Stop: Email Address was saved successfully", screen.After("tap OK", 3));
        Assert.Contains("entry entEmailAddress [Email Address]: jane@newmail.example", screen.After("tap lblAddEditEmail", 2));
        Assert.Equal("jane@newmail.example", service.Store.Districts.SelectMany(d => d.Parents).Single(p => p.UserName == "jdoe").Email);
    }

    [Fact]
    public async Task LogoutClearsTheStoredLoginSoARestartLandsOnLogin()
    {
        await using var service = new Service();
        var phone = new Phone(service);
        var screen = phone.Run([.. OpenSetup, "tap btnLogout"]);
        // Run with no steps starts the app again on the same phone folder, so it reads whatever
        // the logout left in preferences and secure storage.
        var restart = phone.Run();

        Assert.Contains("== LoginPage", screen.After("tap btnLogout"));
        Assert.Contains("== LoginPage", restart.Text);
        Assert.DoesNotContain("== MapPage", restart.Text);
        // Logout must leave user_settings_key as an empty string in preferences.json and drop
        // password_settings_key from securestorage.json, and the restart must land on LoginPage.
        var preferences = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone.Folder, "preferences.json"))).RootElement;
        Assert.Equal("", preferences.GetProperty("user_settings_key").GetString());
        Assert.DoesNotContain("password_settings_key", File.ReadAllText(Path.Combine(phone.Folder, "securestorage.json")));
    }
}
