using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using YScript.YEditor.Models;
using YScript.YEditor.Services;

namespace YScript.YEditor.ViewModels
{
    /// <summary>
    /// New-project dialog backing model. Carries the selected semantic
    /// <see cref="ProjectType"/>. Confirming/cancelling just signals the host
    /// view through <see cref="ICustomDialogContent"/>'s
    /// <see cref="ICustomDialogContent.CloseRequested"/> event.
    /// </summary>
    public partial class NewProjectDialogViewModel : ObservableObject, ICustomDialogContent
    {
        public event Action? CloseRequested;

        /// <summary>
        /// Only Create sets this true. Both buttons raise the same CloseRequested event, so this is
        /// the only way to tell them apart.
        /// </summary>
        public bool Confirmed { get; private set; }

        /// <summary>
        /// The project type the user has selected.
        /// </summary>
        [ObservableProperty]
        private ProjectType _selectedType;

        /// <summary>
        /// Whether the new project is initialised as a publishable <c>.ypack</c>
        /// package. Defaults on and switches on automatically when
        /// <see cref="ProjectType.Plugin"/> is selected.
        /// </summary>
        [ObservableProperty]
        private bool _createYPackManifest = true;

        // A plugin is expected to be published as a package, so the switch
        // should track the type whenever Plugin is selected. Only the edges
        // fire: re-selecting the current value is a no-op, which keeps a
        // deliberate opt-out (unchecking the box) intact.
        partial void OnSelectedTypeChanged(ProjectType value)
        {
            // Nothing clears the switch when leaving Plugin, so it stays on for whatever type is
            // picked next.
            if (value == ProjectType.Plugin)
                CreateYPackManifest = true;
        }

        [RelayCommand]
        private void Create()
        {
            // Set before raising the event so a handler reading Confirmed during CloseRequested
            // already sees the outcome.
            Confirmed = true;
            CloseRequested?.Invoke();
        }

        [RelayCommand]
        private void Cancel()
        {
            Confirmed = false;
            CloseRequested?.Invoke();
        }
    }
}
