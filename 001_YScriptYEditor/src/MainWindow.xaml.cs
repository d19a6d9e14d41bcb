using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using AvalonDock;
using AvalonDock.Layout;
using MahApps.Metro.Controls;
using Microsoft.Extensions.DependencyInjection;
using YScript.YEditor.Debugging;
using YScript.YEditor.ViewModels;

namespace YScript.YEditor
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Set only after CloseAllAsync confirms, so the second Close call passes through OnClosing
        /// instead of being cancelled again.
        /// </summary>
        private bool _forceClose;

        public MainWindow()
        {
            InitializeComponent();
            // The ViewModel property casts DataContext to this type, so DataContext must stay a
            // MainWindowViewModel.
            DataContext = App.Current.Services.GetRequiredService<MainWindowViewModel>();

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            App.Current.Services.GetRequiredService<ScriptRunViewModel>().ActivationRequested += Panel_ActivationRequested;
            App.Current.Services.GetRequiredService<DecompilerViewModel>().ActivationRequested += Panel_ActivationRequested;
            App.Current.Services.GetRequiredService<DapClientSession>().ActivationRequested += Panel_ActivationRequested;
            App.Current.Services.GetRequiredService<DapClientSession>().NavigateRequested += DebugSession_NavigateRequested;

            // New anchorables go into the bottom pane, except the project explorer.
            dockingManager.LayoutUpdateStrategy = new ToolPanelLayoutUpdateStrategy(bottomAnchorablePane);
            // Hidden at start and shown only while CurrentProject is non-null, as handled in
            // ViewModel_PropertyChanged.
            projectAnchorable.Hide();
        }

        public MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext;

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // IsActive guards StartApplication so it runs on the first activation only, not each
            // time the window regains focus.
            if (!ViewModel.IsActive)
            {
                ViewModel.IsActive = true;
                ViewModel.StartApplication();
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (_forceClose)
            {
                return;
            }

            // Every close attempt is cancelled here and retried asynchronously. The later Close
            // call re-enters this method with _forceClose true.
            e.Cancel = true;
            _ = CloseAfterConfirmAsync();
        }

        private async Task CloseAfterConfirmAsync()
        {
            // Yielding lets OnClosing return before Close is called again, because WPF does not
            // allow Close while the Closing event is still running.
            await Task.Yield();

            // A false result keeps the window open and leaves _forceClose false, so the next close
            // attempt asks again.
            if (!await ViewModel.CloseAllAsync())
            {
                return;
            }

            _forceClose = true;
            Close();
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainWindowViewModel.CurrentProject))
            {
                if (ViewModel.CurrentProject != null)
                {
                    projectAnchorable.Show();
                }
                else
                {
                    projectAnchorable.Hide();
                }
            }
            else if (e.PropertyName == nameof(MainWindowViewModel.CurrentDocument))
            {
                DocumentViewModel? document = ViewModel.CurrentDocument;
                if (document is null)
                {
                    return;
                }

                // Finds the pane hosting the document. If none is found, nothing happens. The
                // IsActive check prevents re-activating a pane that is already active, because
                // activation feeds back through DockingManager_ActiveContentChanged.
                LayoutContent? content = dockingManager.Layout.Descendents().OfType<LayoutContent>()
                    .FirstOrDefault(lc => lc.Content == document);
                if (content != null && !content.IsActive)
                {
                    content.IsActive = true;
                }
            }
        }

        private void Panel_ActivationRequested(object? sender, EventArgs e)
        {
            LayoutContent? content = dockingManager.Layout.Descendents().OfType<LayoutContent>()
                .FirstOrDefault(lc => lc.Content == sender || (lc.Content as FrameworkElement)?.DataContext == sender);
            if (content != null && !content.IsActive)
            {
                content.IsActive = true;
            }
        }

        private void NewFileButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's attached context menu below it on a left click. Buttons without
            // one are ignored.
            if (sender is not Button button || button.ContextMenu is not ContextMenu contextMenu)
            {
                return;
            }

            contextMenu.PlacementTarget = button;
            contextMenu.Placement = PlacementMode.Bottom;
            contextMenu.IsOpen = true;
        }

        private void ShowProjectExplorer_Click(object sender, RoutedEventArgs e)
        {
            projectAnchorable.Show();
        }

        private void DebugSession_NavigateRequested(string file, int line)
        {
            // An empty path is ignored. The line is passed to GotoLine unchanged after the file is
            // opened.
            if (string.IsNullOrEmpty(file))
            {
                return;
            }

            ViewModel.OpenFile(file);
            ViewModel.CurrentDocument?.GotoLine(line);
        }

        private void DockingManager_ActiveContentChanged(object sender, EventArgs e)
        {
            object? content = dockingManager.ActiveContent;
            // ActiveContent may be the document view model itself or a LayoutContent wrapping it.
            // Tool panels give null here and leave CurrentDocument as it was.
            DocumentViewModel? document = content as DocumentViewModel
                                          ?? (content as LayoutContent)?.Content as DocumentViewModel;
            if (document != null)
            {
                ViewModel.CurrentDocument = document;
            }
        }

        private void DockingManager_DocumentClosing(object? sender, DocumentClosingEventArgs e)
        {
            if (e.Document.Content is not DocumentViewModel document)
            {
                return;
            }

            // AvalonDock's own removal is cancelled so that closing goes through the view model's
            // CloseAsync.
            e.Cancel = true;
            _ = ViewModel.CloseAsync(document, false);
        }

        /// <summary>
        /// Tells AvalonDock where to place newly shown panes. Returning false from a Before method
        /// means default placement.
        /// </summary>
        private sealed class ToolPanelLayoutUpdateStrategy : ILayoutUpdateStrategy
        {
            private readonly LayoutAnchorablePane _targetPane;

            public ToolPanelLayoutUpdateStrategy(LayoutAnchorablePane targetPane)
            {
                _targetPane = targetPane;
            }

            public bool BeforeInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableToShow,
                ILayoutContainer destinationContainer)
            {
                // The project explorer keeps AvalonDock's default placement.
                if (anchorableToShow.ContentId == "ProjectExplorer")
                {
                    return false;
                }

                // Every other anchorable is put in the target pane. Returning true tells
                // AvalonDock the insertion is done.
                _targetPane.Children.Add(anchorableToShow);
                return true;
            }

            public void AfterInsertAnchorable(LayoutRoot layout, LayoutAnchorable anchorableShown)
            {
            }

            public bool BeforeInsertDocument(LayoutRoot layout, LayoutDocument anchorableToShow,
                ILayoutContainer destinationContainer)
            {
                // Documents always use default placement.
                return false;
            }

            public void AfterInsertDocument(LayoutRoot layout, LayoutDocument anchorableShown)
            {
            }
        }
    }
}
