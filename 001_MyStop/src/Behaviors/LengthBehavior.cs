/*
 * Caps an Entry's text at MaxLength (default 40) by trimming the excess characters. On every text
 * change it also sets IsValid from the text's length against MinLength (default 0).
 */
namespace MyStop.Behaviors
{
	public class LengthBehavior : Behavior<Entry>
	{
		public static readonly BindableProperty MaxLengthProperty=
			BindableProperty.Create("MaxLength", typeof(int), typeof(LengthBehavior), 40);

        public static readonly BindableProperty MinLengthProperty =
            BindableProperty.Create("MinLength", typeof(int), typeof(LengthBehavior), 0);

		public static readonly BindablePropertyKey IsValidPropertyKey=
			BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(LengthBehavior), false);

		public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;


		public int MaxLength
		{
			get { return  (int)GetValue(MaxLengthProperty);}
			set { SetValue(MaxLengthProperty, value); }
		}

        public int MinLength
        {
            get { return (int)GetValue(MinLengthProperty); }
            set { SetValue(MinLengthProperty, value); }
        }

		public bool IsValid
		{
			get { return (bool)GetValue(IsValidProperty); }
			set { SetValue(IsValidPropertyKey, value); }
		}

		protected override void OnAttachedTo(Entry bindable)
		{
			bindable.TextChanged += bindable_TextChanged;
		}

		private void bindable_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Writing the trimmed text raises TextChanged again, so the validity check below runs
			// once more with the shortened text. Text set to null counts as empty.
			var newText = e.NewTextValue ?? string.Empty;
			// Text over MaxLength is cut to its first MaxLength characters; with MaxLength 40,
			// typing 45 characters keeps the first 40.
			if (newText.Length > 0 && newText.Length > MaxLength)
			{
				((Entry)sender).Text = newText.Substring(0, MaxLength);
			}

			// Empty text is invalid even when MinLength is 0. With MinLength 6, "abcde" is invalid
			// and "abcdef" is valid.
			if (newText.Length <= 0 || newText.Length < MinLength)
			{
				IsValid = false;
			}
			else
			{
				// Valid text clears any TextColor that was set on the Entry.
				IsValid = true;
				((Entry)sender).TextColor = null;
			}
		}

		protected override void OnDetachingFrom(Entry bindable)
		{
			bindable.TextChanged -= bindable_TextChanged;
		}
	}
}
