using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using YScript.YEditor.EditorScriptBinding;
using YScript.YEditor.Models;
using YScript.YEditor.ViewModels.Messages;

namespace YScript.YEditor.ViewModels
{
    /// <summary>
    /// A node in the Project Explorer tree. Carries <see cref="Name"/>,
    /// <see cref="FullPath"/>, <see cref="IsDirectory"/> and a
    /// <see cref="Children"/> collection.
    /// </summary>
    public partial class ProjectItemViewModel : ObservableObject, IProjectItem
    {
        /// <summary>
        /// The owning project; folder and file creation, startup selection and file types are all
        /// delegated to it.
        /// </summary>
        private readonly ProjectViewModel _project;

        /// <summary>Whether this file is the project's startup file.</summary>
        [ObservableProperty]
        private bool _isStartupFile;

        /// <summary>
        /// Whether the tree-view item for this directory is expanded.
        /// </summary>
        [ObservableProperty]
        private bool _isExpanded;

        public ProjectItemViewModel(ProjectViewModel project, string name,
                                    string fullPath, bool isDirectory)
        {
            _project = project;
            Name = name;
            FullPath = fullPath;
            IsDirectory = isDirectory;
        }

        /// <summary>The owning project's file type definitions.</summary>
        public IEnumerable<FileTypeDefinition> FileTypes => _project.FileTypes;

        /// <summary>Directory name, or file name without directory path.</summary>
        public string Name { get; }

        /// <summary>Absolute real path on the host filesystem.</summary>
        public string FullPath { get; }

        /// <summary>True if this node is a folder, false if it's a leaf file.</summary>
        public bool IsDirectory { get; }

        /// <summary>
        /// Sub-items. Empty for files, populated for directories. The
        /// <see cref="IProjectItem.Children"/> property is the read-only
        /// interface view.
        /// </summary>
        public ObservableCollection<ProjectItemViewModel> Children { get; } =
            new ObservableCollection<ProjectItemViewModel>();

        /// <summary>
        /// Same collection instance, exposed through IReadOnlyList covariance with no copy, so
        /// interface callers see live changes.
        /// </summary>
        IReadOnlyList<IProjectItem> IProjectItem.Children => Children;

        #region NewFolder
        [RelayCommand]
        private Task NewFolder()
        {
            // Files cannot hold children, so on a file node the command completes at once without
            // reaching the project.
            if (!IsDirectory) return Task.CompletedTask;
            return _project.CreateNewFolderAsync(this);
        }
        #endregion

        #region NewFile
        [RelayCommand]
        private Task NewFile(string fileType)
        {
            if (!IsDirectory) return Task.CompletedTask;
            return _project.CreateNewFileAsync(this, fileType);
        }
        #endregion

        #region CanSetAsStartupFile / SetAsStartupFile

        /// <summary>
        /// Whether the context menu should enable the "Make startup file" item
        /// for this node: only YS and YES scripts qualify.
        /// </summary>
        public bool CanSetAsStartupFile
        {
            // Depends only on the immutable path and directory flag, so the value never changes
            // for an instance and CanExecute never needs re-raising.
            get
            {
                if (IsDirectory) return false;

                // GetExtension keeps the leading dot and returns empty when there is no extension,
                // which fails both checks. Case is ignored, so "Main.YS" qualifies.
                string ext = Path.GetExtension(FullPath);
                return string.Equals(ext, ".yes", StringComparison.OrdinalIgnoreCase) ||
                       string.Equals(ext, ".ys",  StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Set this file as the project's startup file.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanSetAsStartupFile))]
        private void SetAsStartupFile()
        {
            _project.SetStartupFile(this);
        }
        #endregion

        #region Open (Explorer item activation -> editor tab)
        //
        // Opening a file row sends an OpenFileRequestMessage for its path.
        [RelayCommand]
        private void Open()
        {
            if (IsDirectory) return;

            WeakReferenceMessenger.Default.Send(new OpenFileRequestMessage(FullPath));
        }
        #endregion

        #region Tree-building helpers

        /// <summary>
        /// Build the full <see cref="ObservableCollection{T}"/> tree rooted at
        /// <paramref name="folderPath"/>. The collection items are the freshly
        /// constructed children of <paramref name="project"/>; their own
        /// <see cref="Children"/> collections are populated recursively.
        /// </summary>
        public static ObservableCollection<ProjectItemViewModel> BuildTree(
            ProjectViewModel project, string folderPath)
        {
            // An unreadable or vanished folder yields an empty collection instead of throwing, so
            // during recursion one bad subfolder only empties its own branch.
            var children = new ObservableCollection<ProjectItemViewModel>();
            IEnumerable<string> entries;
            try
            {
                // Folders first, then files, then alphabetical — same as a typical
                // file-explorer sort.
                entries = Directory
                    .EnumerateFileSystemEntries(folderPath)
                    .OrderBy(e => Directory.Exists(e) ? 0 : 1)
                    .ThenBy(e => Path.GetFileName(e), StringComparer.OrdinalIgnoreCase);
            }
            catch (IOException) { return children; }
            catch (UnauthorizedAccessException) { return children; }

            foreach (string entry in entries)
            {
                bool isDir = Directory.Exists(entry);
                var item = new ProjectItemViewModel(
                    project,
                    Path.GetFileName(entry),
                    entry,
                    isDir);

                if (isDir)
                {
                    foreach (var sub in BuildTree(project, entry))
                        item.Children.Add(sub);
                }

                children.Add(item);
            }
            return children;
        }

        /// <summary>
        /// Incrementally refresh <paramref name="items"/> to match
        /// <paramref name="folderPath"/> instead of rebuilding it: remove items whose
        /// path no longer exists on disk, move existing items into place, add only new
        /// paths, and recurse into existing directories, so untouched items keep their
        /// state.
        /// </summary>
        public static void MergeTree(ProjectViewModel project,
                                     ObservableCollection<ProjectItemViewModel> items,
                                     string folderPath)
        {
            // Unlike BuildTree, a failed listing does not return early: the removal pass still
            // drops vanished items, and items still on disk are left as they are.
            List<string> entries;
            try
            {
                // Same ordering as BuildTree so the merged collection ends up in the
                // same shape a fresh build would produce.
                entries = Directory
                    .EnumerateFileSystemEntries(folderPath)
                    .OrderBy(e => Directory.Exists(e) ? 0 : 1)
                    .ThenBy(e => Path.GetFileName(e), StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (IOException) { entries = new List<string>(); }
            catch (UnauthorizedAccessException) { entries = new List<string>(); }

            // Drop anything whose path no longer exists.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                // Walking from the end keeps the indexes of items not yet visited valid after
                // RemoveAt.
                ProjectItemViewModel existing = items[i];
                // Checked against the recorded kind, so a path that flipped between file and
                // directory is dropped here as well.
                bool stillExists = existing.IsDirectory
                    ? Directory.Exists(existing.FullPath)
                    : File.Exists(existing.FullPath);
                if (!stillExists) items.RemoveAt(i);
            }

            // Built after removal so it holds only survivors. Paths must be unique ignoring case,
            // since ToDictionary throws on a duplicate key.
            var existingByPath = items.ToDictionary(i => i.FullPath,
                                                    StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < entries.Count; i++)
            {
                string entry = entries[i];
                bool isDir = Directory.Exists(entry);

                if (existingByPath.TryGetValue(entry, out ProjectItemViewModel? match) &&
                    match.IsDirectory == isDir)
                {
                    // Positions before i already match entries, so the match sits at i or later.
                    // Example: items [b, a], entries [a, b]: at i=0, a moves from 1 to 0; at i=1,
                    // b is already in place.
                    int currentIndex = items.IndexOf(match);
                    if (currentIndex != i) items.Move(currentIndex, i);

                    // Recurse in place rather than rebuild, so existing directory
                    // items keep their own children.
                    if (isDir) MergeTree(project, match.Children, entry);
                    continue;
                }

                // Path existed before but its type changed (file <-> directory at the
                // same path) — evict the stale entry and insert a new one.
                if (match != null) items.Remove(match);

                var item = new ProjectItemViewModel(project,
                    Path.GetFileName(entry), entry, isDir);
                // Merging into an empty collection only inserts, in listing order, giving the same
                // subtree BuildTree would.
                if (isDir) MergeTree(project, item.Children, entry);

                items.Insert(i, item);
            }
        }

        /// <summary>Insert <paramref name="item"/> into <paramref name="children"/>
        /// at the position that keeps the
        /// "folders first, then alphabetical" sort.</summary>
        public static void InsertSorted(
            ObservableCollection<ProjectItemViewModel> children,
            ProjectItemViewModel item)
        {
            // Assumes children is already sorted, and uses the same case-insensitive ordinal order
            // as BuildTree. A name equal to an existing one goes after it. Example: in [src/,
            // z.ys], folder lib lands at 0 and file a.ys at 1.
            int idx = 0;
            while (idx < children.Count)
            {
                var existing = children[idx];
                // Folders come before files.
                if (item.IsDirectory && !existing.IsDirectory) break;
                if (item.IsDirectory == existing.IsDirectory &&
                    string.Compare(item.Name, existing.Name,
                                   StringComparison.OrdinalIgnoreCase) < 0)
                    break;
                idx++;
            }
            children.Insert(idx, item);
        }
        #endregion
    }
}
