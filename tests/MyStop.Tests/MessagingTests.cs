/*
 * Checks that the Messaging tab depends on the district and walks a message through the form's
 * checks to the service. It also tests ElinkOpcLogRecord.MissingFields on its own.
 */
using MyStop.Models;

namespace MyStop.Tests;

/// <summary>The Messaging tab: a message to the district.</summary>
public class MessagingTests
{
    [Fact]
    public async Task TheMessagingTabShowsOnlyForADistrictThatTakesMessages()
    {
        await using var service = new Service();
        var northValley = new Phone(service).Run(LoginTests.LogInAsJane);
        var redRiver = new Phone(service).Run("tap btnAllSchool", "select Red River", "tap btnOK", "type entUsername dberg", "type entPassword river2020", "tap btnLogin");

        Assert.Contains("tabs: [Map] | Scans | Setup | Messaging", northValley.After("tap btnLogin"));
        // A newline is added to the slice so the expected text must end right after Setup, even
        // when the tabs line is the last one printed.
        Assert.Contains("tabs: [Map] | Scans | Setup\n", redRiver.After("tap btnLogin") + "\n");
    }

    [Fact]
    public async Task AMessageIsCheckedThenSentAndKept()
    {
        await using var service = new Service();
        var screen = new Phone(service).Run([
            .. LoginTests.LogInAsJane,
            "tab Messaging",
            "tap btnSend",
            "type entParentName Jane Doe",
            "type entEmail jane@",
            "type entStudents Ava Doe",
            "type entPhone 612-555-0123",
            "pick picSubject Summer school routes",
            "type entMessage Which stop is closest?",
            "tap btnSend",
            "type entEmail jane.doe@example.com",
            "tap btnSend",
            "pick picSubject Bus stop question",
            "tap btnSend"]);

        // btnSend presses: 1 has an empty form, 2 every field filled but the email jane@, 3 a
        // valid email but the Summer school routes subject, 4 the Bus stop question subject. The
        // email is checked before the subject's availability, only the last press is kept, and the
        // form is cleared after it.
        Assert.Contains("label lblErrorTitle: Please fill out missing fields\nlabel lblErrorMessage: Parent Name / Students / Phone Number / Subject / Message", screen.After("tap btnSend", 1));
        Assert.Contains("label lblErrorTitle: Please fill out missing field\nlabel lblErrorMessage: Valid Email", screen.After("tap btnSend", 2));
        Assert.Contains("label lblErrorTitle: Subject unavailable\nlabel lblErrorMessage: \"Summer school routes\" is not accepting messages at this time.", screen.After("tap btnSend", 3));
        Assert.Contains("label lblErrorTitle: Message Sent", screen.After("tap btnSend", 4));
        Assert.Contains("entry entParentName []: \n", screen.After("tap btnSend", 4));
        var kept = Assert.Single(service.Store.Messages);
        Assert.Equal("Bus stop question", kept.What);
        Assert.Equal("Which stop is closest?", kept.Body.GetProperty("MessageBody").GetString());
    }

    [Fact]
    public void EveryMissingOrInvalidFieldIsNamed()
    {
        var empty = new ElinkOpcLogRecord();
        var badEmail = new ElinkOpcLogRecord
        {
            RequestorName = "Jane Doe",
            RequestorEmail = "jane@",
            RequestorStudents = "Ava Doe",
            RequestorPhone = "612-555-0123",
            MessageSubject = "Bus stop question",
            MessageBody = "Which stop?",
        };

        // An empty record names all six fields in this fixed order. A record whose only fault is
        // the email jane@ names just Valid Email, and a full address clears the list.
        Assert.Equal(["Parent Name", "Valid Email", "Students", "Phone Number", "Subject", "Message"], empty.MissingFields());
        Assert.Equal(["Valid Email"], badEmail.MissingFields());
        badEmail.RequestorEmail = "jane.doe@example.com";
        Assert.Empty(badEmail.MissingFields());
    }
}
