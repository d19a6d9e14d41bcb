/*
 * Registers file types and finds them by name or by file name. It also asks the user for new
 * files, archive files, files to open and folders, and reads and writes text files.
 * RegisterFileType joins a name, title, extensions string and document Type into a
 * FileTypeDefinition, with description and shortcut defaulting to null.
 */
using System;
using System.Collections.Generic;
using YScript.YEditor.Models;

namespace YScript.YEditor.Services;

public interface IFileService
{
    FileTypeDefinition RegisterFileType(string name, string title, string extensions, Type documentType, string description = null, string shortcut = null);

    IEnumerable<FileTypeDefinition> GetFileTypes();

    FileTypeDefinition FindFileType(string name);

    FileTypeDefinition FindFileTypeByFileName(string fileName);

    string AskNewFile(string title, string defaultType, bool acceptAll, params string[] fileTypes);

    string AskNewArchiveFile(string title, string initialFileName = null);

    string AskOpenFile(string title, bool acceptAll, params string[] fileTypes);

    string AskFolder(string title);

    void WriteFile(string content, string fileName);

    string ReadTextFile(string fileName);
}
