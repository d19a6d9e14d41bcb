using YScript.Code;

namespace YScript.YEditor.EditorScriptBinding;

public interface IScriptDocument : ITextDocument
{
    void Execute();
    void ExecuteInTerminal();
    void Debug();
    void Decompile();
}
