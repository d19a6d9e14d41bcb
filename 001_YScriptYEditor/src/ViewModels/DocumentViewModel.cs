using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Services;
using YScript.YEditor.Models;

namespace YScript.YEditor.ViewModels
{
	public abstract partial class DocumentViewModel : ContentViewModel, IDocument, IDisposable
	{
		[ObservableProperty]
		private bool _isActiveDocument;
		private bool _isDirty;
		private FileSystemWatcher _fileWatcher;
		private CancellationTokenSource _externalChangeCts;
		private string _fileType;
		private string _fileName;

		protected DocumentViewModel( IFileService fileService, IDialogService dialogService )
		{
			FileService = fileService;
			DialogService = dialogService;
			// Save is offered only while the document is dirty. The IsDirty setter refreshes this.
			SaveCommand = new RelayCommand( () => Save(), () => IsDirty );
		}

		public string FileType
		{
			get => _fileType;
			protected set => SetProperty( ref _fileType, value );
		}

		public string FileTypeTitle
		{
			// Falls back to the raw type name when no definition matches, and gives null when
			// there is no type.
			get => FileType is not null ? FileService.FindFileType( FileType )?.Title ?? FileType : null;
		}

		public string FileName
		{
			get => _fileName;
			protected set => SetProperty( ref _fileName, value );
		}

		public bool IsDirty
		{
			get => _isDirty;
			protected set
			{
				// SetProperty is true only when the value really changed, so the command is
				// re-queried only then.
				if( SetProperty( ref _isDirty, value ) )
				{
					SaveCommand.NotifyCanExecuteChanged();
				}
			}
		}

		/// <summary>
		/// A dirty document titled "a.txt" shows "a.txt *".
		/// </summary>
		public override string DisplayTitle => IsDirty ? Title + " *" : Title;

		protected override void OnPropertyChanged( PropertyChangedEventArgs e )
		{
			base.OnPropertyChanged( e );
			// Derived titles have no field of their own, so their change is raised whenever a
			// property they read changes.
			if( e.PropertyName is nameof( Title ) or nameof( IsDirty ) )
			{
				OnPropertyChanged( nameof( DisplayTitle ) );
			}
			if( e.PropertyName == nameof( FileType ) )
			{
				OnPropertyChanged( nameof( FileTypeTitle ) );
			}
		}

		protected IFileService FileService { get; }

		protected IDialogService DialogService { get; }

		public RelayCommand SaveCommand { get; }

		protected virtual void SetFileName( string fileName )
		{
			FileTypeDefinition type = FileService.FindFileTypeByFileName( fileName );
			// A name with no known file type leaves FileType null.
			FileType = type?.Name;

			FileName = fileName;
			Title = Path.GetFileName( fileName );
			WatchFile( fileName );
		}

		protected virtual void Load( string fileName )
		{
		}

		protected virtual bool SaveFile( string fileName )
		{
			return false;
		}

		/// <summary>
		/// Opens a new document that is not saved in a file yet.
		/// </summary>
		/// <param name="fileType">File type of the document</param>
		/// <param name="title">Title of the document (usually a name like 'Untitled')</param>
		/// <param name="initialContent">Optional Initial content</param>
		public virtual void OpenAsNew( string fileType, string title, string initialContent = null )
		{
			// A new document has no file on disk, so any watcher from a previous file is stopped.
			StopWatchingFile();
			FileType = fileType;
			Title = title;
			FileName = null;
			IsDirty = false;
		}

		/// <summary>
		/// Opens the document from a file
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		public virtual void OpenAsFile( string fileName )
		{
			try
			{
				// Load runs before SetFileName, so a failed load leaves the previous name, title
				// and watcher unchanged.
				Load( fileName );
				SetFileName( fileName );
				// Cleared after Load, so whatever Load set does not count as an unsaved edit.
				IsDirty = false;
			}
			catch( Exception exception )
			{
				DialogService.DisplayErrorAsync( exception, "Echec de l'ouverture du fichier" );
			}
		}

		/// <summary>
		/// Save to the current file.
		/// </summary>
		/// <returns>True when the document was saved to a file.</returns>
		public bool Save()
		{
			return SaveTo( FileName );
		}
		/// <summary>
		/// Save to the specified file.
		/// </summary>
		/// <param name="fileName">Name of the file.</param>
		/// <returns>True when the document was saved to the specified file.</returns>
		public bool Save( string fileName )
		{
			return SaveTo( fileName );
		}

		private bool SaveTo( string fileName )
		{
			try
			{
				// A null name means the document has never been saved. Cancelling the file dialog
				// returns false and writes nothing.
				if( fileName is null )
				{
					fileName = FileService.AskNewFile( "Nouveau fichier", FileType, true );
					if( fileName is null )
						return false;
				}

				// The base SaveFile always returns false, so a document that does not override it
				// is never marked clean here.
				if( SaveFile( fileName ) )
				{
					// The watcher is only rebuilt when the target changes. Saving to the same file
					// keeps the current watcher.
					if( FileName != fileName )
					{
						SetFileName( fileName );
					}
					IsDirty = false;
					return true;
				}
			}
			catch( Exception exception )
			{
				DialogService.DisplayErrorAsync( exception, "Echec de l'enregistrement du fichier" );
			}
			return false;
		}

		private void WatchFile( string fileName )
		{
			StopWatchingFile();
			string path = Path.GetDirectoryName( fileName );
			// A bare name with no directory part leaves the document unwatched, because the
			// watcher needs a directory.
			if( string.IsNullOrEmpty( path ) )
				return;

			_fileWatcher = new FileSystemWatcher( path, Path.GetFileName( fileName ) )
			{
				NotifyFilter = NotifyFilters.Size | NotifyFilters.LastWrite,
			};
			_fileWatcher.Changed += FileWatcher_Changed;
			// Renames go to the same handler, so a temporary file renamed onto this name still
			// triggers a reload check.
			_fileWatcher.Renamed += FileWatcher_Changed;
			_fileWatcher.EnableRaisingEvents = true;
		}

		private void StopWatchingFile()
		{
			// Cancelling the pending wait first keeps a late check from reloading a file the
			// document no longer points to.
			_externalChangeCts?.Cancel();
			if( _fileWatcher is null )
				return;

			// Raising stops before the handlers are detached, so no event reaches a half-torn-down
			// watcher.
			_fileWatcher.EnableRaisingEvents = false;
			_fileWatcher.Changed -= FileWatcher_Changed;
			_fileWatcher.Renamed -= FileWatcher_Changed;
			_fileWatcher.Dispose();
			_fileWatcher = null;
		}

		private void FileWatcher_Changed( object sender, FileSystemEventArgs e )
		{
			// Notifications might occur multiple times in rapid succession (e.g. notepad++ does save to first
			// create the new file, save to a temporary file first, and then remove/rename the original file
			// and rename the temporary file, thus triggering too many notifications in a short timespan), so
			// let us just cancel older tasks.
			_externalChangeCts?.Cancel();
			// Each event replaces the pending token, so only the last event in a burst survives
			// its 300 ms wait. Events at 0, 100 and 250 ms give one reload check at about 550 ms.
			CancellationTokenSource cts = new();
			_externalChangeCts = cts;
			DebounceExternalChangeAsync( cts.Token );
		}

		private async Task DebounceExternalChangeAsync( CancellationToken cancellation )
		{
			try
			{
				await Task.Delay( 300, cancellation );
			}
			catch( OperationCanceledException )
			{
				// Abort on cancellation
				return;
			}
			// The delay can finish in the same moment a newer event cancels it, so the token is
			// checked again before going on.
			if( cancellation.IsCancellationRequested )
				return;

			// Watcher events arrive on a worker thread, so the check and any reload are moved to
			// the UI thread, where the document text, FileName and dialogs are read.
			Application.Current.Dispatcher.Invoke( async () =>
			{
				try
				{
					await HandleExternalChangeAsync();
				}
				catch( Exception exception )
				{
					await DialogService.DisplayErrorAsync( exception, "Echec du rechargement du fichier" );
				}
			} );
		}

		private async Task HandleExternalChangeAsync()
		{
			// A new document has no file name, and a deleted file has nothing to reload.
			string fileName = FileName;
			if( fileName is null || !File.Exists( fileName ) )
				return;

			// Check for true modifications
			string fileContent;
			try
			{
				fileContent = FileService.ReadTextFile( fileName );
			}
			catch
			{
				// Cannot read right now. Can happen when a file is deleted and a temporary file is renamed
				// (notepad++ again)
				return;
			}
			// A save made from this editor also fires the watcher, but the disk then holds the
			// same text as the editor, so it ends here without a reload or prompt.
			if( fileContent == GetText() )
				return;

			// Reload the file
			if( IsDirty )
			{
				if( !await DialogService.ConfirmAsync( $"Le fichier '{Title}' a été modifié en dehors de l'éditeur. Voulez-vous recharger son contenu ? Vos modifications non enregistrées seront perdues.", "Fichier modifié" ) )
				{
					return;
				}
			}

			Load( fileName );
			// The text now matches the disk, so nothing is left to save.
			IsDirty = false;
		}

		public virtual void Dispose()
		{
			StopWatchingFile();
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Display a dialog to ask if modifications have to be saved or not.
		/// </summary>
		/// <returns>True if the document can be closed</returns>
		public virtual async Task<bool> CloseAsync()
		{
			if( IsDirty )
			{
				var result = await DialogService.ConfirmWithCancelAsync( $"Voulez-vous enregistrer les modifications de '{Title}' ?", "Enregistrer les modifications" );
				switch( result )
				{
					case null:
						// 'Cancel' selected => Do not close
						return false;
					// A failed or cancelled save returns false, so the document stays open.
					case true:
						// 'Yes' selected => try to save
						return Save();
					default:
						// 'No' selected => do not save
						break;
				}
			}
			return true;
		}

		/// <summary>
		/// Close the document, without asking to save modifications if 'dontSave' is true.
		/// </summary>
		/// <param name="dontSave">True to close without saving modifications.</param>
		public Task<bool> CloseAsync( bool dontSave )
		{
			// Never show any dialog if dontSave is true
			return !dontSave ? CloseAsync() : Task.FromResult( true );
		}

		/// <summary>
		/// Notifies the owning class that the document is to be closed, so, the owning class can close the document.
		/// </summary>
		public event EventHandler<bool> CloseRequested;
		public void Close()
		{
			// Passing false tells the owner to go through the save prompt.
			CloseRequested?.Invoke( this, false );
		}


		/// <summary>
		/// Notifies the owning class that the document is to be closed, so, the owning class can close the document.
		/// </summary>
		/// <param name="dontSave">True to close without saving modifications.</param>
		public void Close( bool dontSave )
		{
			CloseRequested?.Invoke( this, dontSave );
		}

		/// <summary>
		/// Undoes to last operation done in the document
		/// </summary>
		/// <returns>True when a 'undo' operation has been performed.</returns>
		public virtual bool Undo()
		{
			return false;
		}

		/// <summary>
		/// Redoes the last undone operation
		/// </summary>
		/// <returns>True when a 'redo' operation has been performed.</returns>
		public virtual bool Redo()
		{
			return false;
		}

		/// <summary>
		/// Gets the selection in the document
		/// </summary>
		/// <returns>Description of the selection in the document.</returns>
		public virtual SelectionRange GetSelection()
		{
			return new SelectionRange( 0, 0 );
		}

		/// <summary>
		/// Selects a range of text, starting at the position define by the index 'start' and a length of 'length'.
		/// When the index is the value of the end of the text, the cursor is moved at the end of the document ({text}.length, or '{line}.end' in Script).
		/// </summary>
		/// <param name="start">Start location of the selection</param>
		/// <param name="length">Length of the selection</param>
		public virtual void SetSelection( int start, int length )
		{

		}

		/// <summary>
		/// Selects the specified line (1 for the first line) and scrolls to it.
		/// </summary>
		/// <param name="line">Line number to select.</param>
		public virtual void GotoLine( int line )
		{

		}

		/// <summary>
		/// Gets the index of the first character of the specified line (0 for the first line).
		/// </summary>
		public virtual int GetLinePosition( int line ) => -1;

		/// <summary>
		/// Searches for the end of a range of text which matches the search condition, after the current cursor position.
		/// </summary>
		/// <param name="text">Text to find</param>
		/// <param name="matchCase">True to match the test case</param>
		/// <param name="wholeWord">True to search only for the whole word</param>
		/// <param name="useRegex">True to the text as a regular expression</param>
		public virtual SelectionRange Find( string text = null, bool matchCase = false, bool wholeWord = false, bool useRegex = false )
		{
			return null;
		}

		/// <summary>
		/// Searches for the range of text which matches the search condition, before the current cursor position.
		/// </summary>
		/// <param name="text">Text to find</param>
		/// <param name="matchCase">True to match the test case</param>
		/// <param name="wholeWord">True to search only for the whole word</param>
		/// <param name="useRegex">True to the text as a regular expression</param>
		public virtual SelectionRange FindBack( string text = null, bool matchCase = false, bool wholeWord = false, bool useRegex = false )
		{
			return null;
		}

		/// <returns>The text in the current selection.</returns>
		public virtual string GetSelectedText() => string.Empty;

		/// <summary>
		/// Replaces the selected text with the specified text.
		/// </summary>
		/// <param name="text">Text to use to replace the selected text.</param>
		public virtual void ReplaceSelectedText( string text )
		{

		}

		/// <summary>
		/// Inserts text at the current cursor position.
		/// The current selection is removed and the cursor is moved at the end of the inserted text.
		/// </summary>
		/// <param name="text">Text to insert</param>
		public virtual void InsertText( string text )
		{
		}

		/// <summary>
		/// Cuts the current selection and puts it to the clipboard
		/// </summary>
		public virtual void Cut()
		{
		}

		/// <summary>
		/// Copies the current selection to the clipboard.
		/// </summary>
		public virtual void Copy()
		{
		}

		/// <summary>
		/// Pastes text from the clipboard.
		/// </summary>
		public virtual void Paste()
		{
		}

		/// <summary>
		/// Deletes the current selection.
		/// </summary>
		public virtual void Delete()
		{
		}

		/// <summary>
		/// Selects all text in the document.
		/// </summary>
		public virtual void SelectAll()
		{
		}

		/// <returns>All text of the document.</returns>
		public virtual string GetText() => string.Empty;

		/// <summary>
		/// Sets all text in the document, and removes the selection in the document.
		/// </summary>
		/// <param name="text">Text of the document.</param>
		public virtual void SetText( string text )
		{
		}

		/// <returns>Count of lines in the document.</returns>
		public virtual int GetLineCount() => 0;

		/// <returns>Length of the document.</returns>
		public virtual int GetLength() => 0;

		/// <summary>
		/// Converts the specified offset into a TextPosition with row and column.
		/// </summary>
		/// <param name="offset">Offset (or index) to convert, starting at 0.</param>
		public virtual TextPosition GetPosition( int offset ) => null;
	}
}
