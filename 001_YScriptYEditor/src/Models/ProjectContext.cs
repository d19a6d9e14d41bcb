/*
 * Groups what is known about an opened project: its root path plus an optional package manifest
 * and an optional project file. HasYPack and HasYProj report which of the two are present. Both
 * can be replaced after construction, so those flags reflect the current values.
 */
using System;
using System.Collections.Generic;

namespace YScript.YEditor.Models;

public class ProjectContext /* Pas une classe document ou vue */
{
    public ProjectContext(string rootPath, YPackManifest yPackManifest, ProjectFile projectFile)
    {
        RootPath = rootPath;
        YPackManifest = yPackManifest;
        ProjectFile = projectFile;
    }

    public string RootPath { get; }
    public YPackManifest? YPackManifest { get; set; }
    public ProjectFile? ProjectFile { get; set; }

    public bool HasYPack => YPackManifest != null;
    public bool HasYProj => ProjectFile != null;
}

public class ProjectFile /* Un modèle de projet */
{
    /// <summary>
    /// A new ProjectFile carries the schema string "yproj-v1" unless it is set otherwise.
    /// </summary>
    public string? Schema { get; set; } = "yproj-v1";
    public string? StartupFile { get; set; }
}

public class YPackManifest
{
    public string? Name { get; set; }
    public string? Version { get; set; }
    public string? Type { get; set; }
    public string? Main { get; set; }
    public Dictionary<string, string>? Dependencies { get; set; }
}
