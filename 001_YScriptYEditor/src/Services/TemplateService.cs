/*
 * Renders Liquid templates through Fluid to produce the content of new files and to fill new
 * project folders. Templates are looked up first in the user templates folder, then in a templates
 * folder beside the application. A file template is "<type>.template" and a project template is a
 * "<type>-template" folder. Rendering exposes path, name, the current date and an optional type to
 * the template. A missing template yields empty text or no action rather than an error.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Fluid;

namespace YScript.YEditor.Services;

class TemplateService : ITemplateService
{
    private readonly IUserService _userService;
    private readonly IFileService _fileService;
    /// <summary>
    /// One parser and one options object are shared by every render of this service.
    /// </summary>
    private readonly FluidParser _parser = new();
    private readonly TemplateOptions _options = new();

    public TemplateService(IUserService userService, IFileService fileService)
    {
        _userService = userService;
        _fileService = fileService;
    }

    private IEnumerable<string?> TemplateRoots()
    {
        // User-wide first, then the install; the first match wins.
        yield return _userService.GetUserTemplatesFolder();
        yield return Path.Combine(AppContext.BaseDirectory, "templates");
    }

    private string? FindFileTemplatePath(string fileTypeName)
    {
        foreach (var root in TemplateRoots())
        {
            var path = Path.Combine(root!, $"{fileTypeName}.template");

            if (File.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private string? FindProjectTemplateFolder(string projectTypeName)
    {
        foreach (var root in TemplateRoots())
        {
            var path = Path.Combine(root!, $"{projectTypeName}-template");

            if (Directory.Exists(path))
            {
                return path;
            }
        }

        return null;
    }

    private string Render(string source, string path, string name, string? type = null)
    {
        // A template with a syntax error throws InvalidOperationException carrying the parser's
        // message, so no partially rendered text is written.
        if (!_parser.TryParse(source, out var template, out var error))
        {
            throw new InvalidOperationException(error);
        }

        var context = new TemplateContext(_options);
        context.SetValue("path", path);
        context.SetValue("name", name);
        // The date is local time at the moment of rendering.
        context.SetValue("date", DateTime.Now);
        context.SetValue("type", type);

        return template.Render(context);
    }

    public string RenderFileTemplate(string fileTypeName, string path, string name)
    {
        var templatePath = FindFileTemplatePath(fileTypeName);

        if (templatePath == null)
        {
            // With no template for the type, the new file simply starts empty.
            return string.Empty;
        }

        return Render(File.ReadAllText(templatePath), path, name);
    }

    public void ApplyProjectTemplate(string projectTypeName, string targetFolder, string path,
        string name, string? type = null)
    {
        var source = FindProjectTemplateFolder(projectTypeName);

        if (source == null)
        {
            return;
        }

        // Builds the set of every extension declared by the known file types, splitting on comma
        // or semicolon and trimming each entry; for example ".ys; .yss" gives ".ys" and ".yss".
        // Entries are matched case-insensitively against Path.GetExtension, which includes the
        // leading dot.
        var recognized = _fileService.GetFileTypes()
            .SelectMany(t => t.Extensions.Split(new[] { ',', ';' },
                StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Recurses into subfolders and keeps their relative layout under targetFolder.
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var relative = Path.GetRelativePath(source, file);
            var target = Path.Combine(targetFolder, relative);

            // Creates any intermediate folders before writing, since the target tree may not exist
            // yet.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);

            // Files with a recognized extension are rendered as templates. Every other file is
            // copied unchanged. Both branches overwrite an existing target file.
            if (recognized.Contains(Path.GetExtension(file)))
            {
                File.WriteAllText(target, Render(File.ReadAllText(file), path, name, type));
            }
            else
            {
                File.Copy(file, target, overwrite: true);
            }
        }
    }
}
