/*
 * A node in a project's file tree; IsDirectory marks folders, and Children holds nested items.
 */
using System.Collections.Generic;

namespace YScript.YEditor.EditorScriptBinding;

public interface IProjectItem
{
    string Name { get; }

    string FullPath { get; }

    bool IsDirectory { get; }

    IReadOnlyList<IProjectItem> Children { get; }
}
