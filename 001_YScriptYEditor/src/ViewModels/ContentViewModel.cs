/*
 * Base for docked content view models: an observable Title, and a DisplayTitle that returns it
 * unless overridden.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace YScript.YEditor.ViewModels
{
    public abstract partial class ContentViewModel : ObservableRecipient
    {
        [ObservableProperty] private string _title;

        public virtual string DisplayTitle => Title;
    }
}
