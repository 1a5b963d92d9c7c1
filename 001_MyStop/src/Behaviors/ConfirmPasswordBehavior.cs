/*
 * Checks that a confirm-password Entry matches a second Entry. It listens to the attached Entry's
 * TextChanged and Focused events and sets IsValid to whether its text equals CompareToEntry's
 * text. Only the confirming Entry's events run the check, so editing CompareToEntry alone leaves
 * IsValid unchanged until the confirming Entry changes or gains focus.
 */
using System;

namespace MyStop.Behaviors
{
    public class ConfirmPasswordBehavior : Behavior<Entry>
    {

        /// <summary>
        /// IsValid is a read-only bindable property: only this behavior can set it through the key,
        /// while XAML can still bind to IsValidProperty.
        /// </summary>
        static readonly BindablePropertyKey IsValidPropertyKey =
            BindableProperty.CreateReadOnly("IsValid", typeof(bool), typeof(ConfirmPasswordBehavior), false);

        public static readonly BindableProperty IsValidProperty = IsValidPropertyKey.BindableProperty;
        public static readonly BindableProperty CompareToEntryProperty =
            BindableProperty.Create("CompareToEntry", typeof(Entry), typeof(ConfirmPasswordBehavior), null);

        public Entry CompareToEntry
        {
            get { return (Entry)GetValue(CompareToEntryProperty); }
            set { SetValue(CompareToEntryProperty, value); }
        }

        public bool IsValid
        {
            get { return (bool)GetValue(IsValidProperty); }
            private set { SetValue(IsValidPropertyKey, value); }
        }

        protected override void OnAttachedTo(Entry bindable)
        {
            bindable.TextChanged += HandleTextChanged;
            bindable.Focused += bindable_Focused;
            base.OnAttachedTo(bindable);
        }

        private void bindable_Focused(object sender, FocusEventArgs e)
        {
            Entry entry = sender as Entry;
            if (entry != null)
            {
                var OriginalPassword = this.CompareToEntry.Text;
                var ConfirmPassword = entry.Text;

                // Empty confirm text is always invalid. If the original is empty while the confirm
                // text is not, IsValid keeps its previous value.
                if (string.IsNullOrEmpty(ConfirmPassword))
                {
                    IsValid = false;
                }
                else
                if (!string.IsNullOrEmpty(OriginalPassword))
                {
                    IsValid = (OriginalPassword.Equals(ConfirmPassword)); //It matching or false?
                }

            }
        }

        protected override void OnDetachingFrom(Entry bindable)
        {
            bindable.TextChanged -= HandleTextChanged;
            bindable.Focused -= bindable_Focused;
            base.OnDetachingFrom(bindable);
        }

        void HandleTextChanged(object sender, TextChangedEventArgs e)
        {
            if (CompareToEntry != null && e != null)
            {
                string OriginalPassword = this.CompareToEntry.Text;
                string ConfirmPassword = e.NewTextValue;

                // A null original text skips the update and leaves IsValid as it was. Equals is
                // ordinal and case-sensitive, so original "abc" against "Abc" gives false.
                if (OriginalPassword != null)
                    this.IsValid = (OriginalPassword.Equals(ConfirmPassword)); //It matching or false?
            }
        }
    }
}
