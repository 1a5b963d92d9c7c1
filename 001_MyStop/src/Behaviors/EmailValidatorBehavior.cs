using System.Text.RegularExpressions;

namespace MyStop.Behaviors
{
	/// <summary>
	/// Sets IsValid while the entry holds a well-formed email address.
	/// </summary>
	public class EmailValidatorBehavior : Behavior<Entry>
	{
		const string EmailPattern = @"^(?("")("".+?(?<!\\)""@)|(([0-9a-z]((\.(?!\.))|[-!#\$%&'\*\+/=\?\^`\{\}\|~\w])*)(?<=[0-9a-z])@))(?(\[)(\[(\d{1,3}\.){3}\d{1,3}\])|(([0-9a-z][-\w]*[0-9a-z]*\.)+[a-z0-9][\-a-z0-9]{0,22}[a-z0-9]))$";

		static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(EmailValidatorBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;

		public bool IsValid
		{
			get { return (bool)GetValue(IsValidProperty); }
			private set { SetValue(IsValidPropertyKey, value); }
		}

		protected override void OnAttachedTo(Entry bindable)
		{
			bindable.TextChanged += bindable_TextChanged;
			base.OnAttachedTo(bindable);
		}

		private void bindable_TextChanged(object sender, TextChangedEventArgs e)
		{
			IsValid = e.NewTextValue != null && Regex.IsMatch(e.NewTextValue, EmailPattern, RegexOptions.IgnoreCase);
		}

		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= bindable_TextChanged;
			base.OnDetachingFrom(bindable);
		}
	}
}
