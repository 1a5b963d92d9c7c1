/*
 * Checks an Entry each time its text changes: the handler hooked up on attach passes the new text
 * to Accepts and stores the result in the read-only bindable IsValid, and detaching unhooks it, so
 * a subclass changes only Accepts.
 */
namespace MyStop.Behaviors
{
	/// <summary>
	/// Sets IsValid while the entry holds text other than white space.
	/// </summary>
	public class RequiredValidatorBehavior : Behavior<Entry>
	{
		/// <summary>
		/// IsValid starts false and is recomputed only on a text change, so text already in the
		/// entry when the behavior is attached is not checked.
		/// </summary>
		static readonly BindablePropertyKey IsValidPropertyKey =
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(RequiredValidatorBehavior), false);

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
			IsValid = Accepts(e.NewTextValue);
		}

		protected virtual bool Accepts(string text) => !string.IsNullOrWhiteSpace(text);

		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= bindable_TextChanged;
			base.OnDetachingFrom(bindable);
		}
	}
}
