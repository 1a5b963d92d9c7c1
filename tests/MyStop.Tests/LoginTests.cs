/*
 * Checks the district picker, the login form's checks and a restart with a saved login. Each test
 * reads both the printed screen and the preferences.json and securestorage.json files the app
 * leaves in the phone folder. ChooseNorthValley and LogInAsJane are the command prefixes the other
 * test classes start from.
 */
using System.Text.Json;

namespace MyStop.Tests;

/// <summary>Choosing the school district, logging in, and the automatic login at start.</summary>
public class LoginTests
{
    /// <summary>The commands that choose North Valley on a first start.</summary>
    public static readonly string[] ChooseNorthValley = ["select North Valley", "tap btnOK"];

    public static readonly string[] LogInAsJane = [.. ChooseNorthValley, "type entUsername jdoe", "type entPassword pass1234", "tap btnLogin"];

    [Fact]
    public async Task DistrictPickerListsSearchesAndChoosesTheDistrict()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([
            "tap btnAllSchool",
            "type searchBar (ND",
            "wait 1.5",
            "type searchBar no",
            "wait 1.5",
            .. ChooseNorthValley,
            "tap lblNotYourSchool",
            "tap btnCancel"]);

        // Before any command the list holds only North Valley, and all districts appear only after
        // tap btnAllSchool. Each search is read after a 1.5-second wait rather than right after
        // typing.
        Assert.Contains("list cvDistrict: 1 rows\n  - North Valley Schools (MN)", screen.AtStart);
        Assert.Contains("label lblSelectSchool: All School Districts\nlist cvDistrict: 2 rows\n  - North Valley Schools (MN)\n  - Red River Valley Schools (ND)", screen.After("tap btnAllSchool"));
        Assert.Contains("list cvDistrict: 1 rows\n  - Red River Valley Schools (ND)\n", screen.After("wait 1.5"));
        Assert.Contains("list cvDistrict: 2 rows", screen.After("wait 1.5", 2));
        Assert.Contains("== LoginPage ==\nlabel lblProductName: My Stop\nlabel lblDistrictName: North Valley Schools", screen.After("tap btnOK"));
        Assert.Contains("== SchoolPickerPage", screen.After("tap lblNotYourSchool"));
        Assert.Contains("== LoginPage", screen.After("tap btnCancel"));
    }

    [Fact]
    public async Task LoginChecksTheFieldsAndTheServiceAnswerThenOpensTheMap()
    {
        await using var service = new Service();
        var phone = new Phone(service);
        var screen = phone.Run([
            .. ChooseNorthValley,
            "tap btnLogin",
            "type entUsername jdoe",
            "type entPassword wrong",
            "tap btnLogin",
            "type entUsername locked1",
            "type entPassword pass1234",
            "tap btnLogin",
            "type entUsername jdoe",
            "tap btnLogin"]);

        // Login presses in order: 1 has both fields empty, 2 a wrong password, 3 the locked
        // account. Press 4 is jdoe again, where entPassword still holds pass1234 from the locked
        // attempt, so only the username is retyped.
        Assert.Contains("[alert] My Stop: Username and Password are required", screen.After("tap btnLogin"));
        Assert.Contains("[alert] My Stop: The username or password is not valid.", screen.After("tap btnLogin", 2));
        Assert.Contains("[alert] My Stop: Your user account is locked. Please contact your school district.", screen.After("tap btnLogin", 3));
        Assert.Contains("== MapPage", screen.After("tap btnLogin", 4));
        Assert.Contains("tabs: [Map] | Scans | Setup | Messaging", screen.After("tap btnLogin", 4));

        // The username and login GUID land in plain preferences, while the password must appear
        // only in secure storage.
        var preferences = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone.Folder, "preferences.json"))).RootElement;
        var secure = JsonDocument.Parse(File.ReadAllText(Path.Combine(phone.Folder, "securestorage.json"))).RootElement;
        Assert.Equal("jdoe", preferences.GetProperty("user_settings_key").GetString());
        Assert.Equal("5f0c2a8e-0d1b-4f7e-9a51-2b6c7d8e9f01", preferences.GetProperty("LoginGuidKey").GetString());
        Assert.False(preferences.TryGetProperty("password_settings_key", out _));
        Assert.Equal("pass1234", secure.GetProperty("password_settings_key").GetString());
    }

    [Fact]
    public async Task RestartWithAStoredLoginGoesStraightToTheMap()
    {
        await using var service = new Service();
        var phone = new Phone(service);
        phone.Run(LogInAsJane);

        // Run with no commands starts the app again on the same Folder, sending only quit, so
        // whatever the first run stored is read back.
        var restart = phone.Run().Text;

        Assert.DoesNotContain("== LoginPage", restart);
        Assert.Contains("== MapPage", restart);
        // The picker comes back set to Ava, the first of Jane's students.
        Assert.Contains("picker pickerStudent [Select Student]: Ava Doe", restart);
    }
}
