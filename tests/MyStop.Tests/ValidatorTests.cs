/*
 * Attaches each entry validator behavior to a MAUI Entry, changes the entry's Text, then reads the
 * behavior's IsValid, covering email format, required text and length.
 */
using Microsoft.Maui.Controls;
using MyStop.Behaviors;

namespace MyStop.Tests;

/// <summary>The rules of the entry validators the forgot, email and message pages show.</summary>
public class ValidatorTests
{
    [Theory]
    [InlineData("jane.doe@example.com", true)]
    [InlineData("jane.doe@example", false)]
    [InlineData("jane..doe@example.com", false)]
    public void EmailValidatorAcceptsOnlyAWellFormedAddress(string text, bool valid)
    {
        var validator = new EmailValidatorBehavior();
        // The entry starts with a non-empty text, so setting the tested text is a real change the
        // behavior reacts to.
        var entry = new Entry { Text = "x" };
        entry.Behaviors.Add(validator);

        entry.Text = text;

        Assert.Equal(valid, validator.IsValid);
    }

    [Theory]
    [InlineData("a", true)]
    [InlineData("   ", false)]
    public void RequiredValidatorNeedsMoreThanWhiteSpace(string text, bool valid)
    {
        var validator = new RequiredValidatorBehavior();
        var entry = new Entry { Text = "x" };
        entry.Behaviors.Add(validator);

        entry.Text = text;

        Assert.Equal(valid, validator.IsValid);
    }

    [Fact]
    public void LengthValidatorTakesAClearedEntryAsEmpty()
    {
        var validator = new LengthBehavior();
        var entry = new Entry { Text = "abc" };
        entry.Behaviors.Add(validator);

        // Clearing Text to null must count as empty and give IsValid false rather than throw.
        entry.Text = null;

        Assert.False(validator.IsValid);
    }
}
