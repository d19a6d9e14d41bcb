/*
 * Renders a file template for a file type name, and applies a project template into a target
 * folder.
 */
namespace YScript.YEditor.Services;

public interface ITemplateService
{
    string RenderFileTemplate(string fileTypeName, string path, string name);

    void ApplyProjectTemplate(string projectTypeName, string targetFolder, string path, string name, string type = null);
}
