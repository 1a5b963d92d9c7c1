using System.Text.RegularExpressions;

namespace MyStop.Behaviors
{
	/// <summary>
	/// Sets IsValid while the entry holds a well-formed email address.
	/// </summary>
	public class EmailValidatorBehavior : RequiredValidatorBehavior
	{
		const string EmailPattern = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

		protected override bool Accepts(string text) => text != null && Regex.IsMatch(text, EmailPattern, RegexOptions.IgnoreCase);
	}
}
