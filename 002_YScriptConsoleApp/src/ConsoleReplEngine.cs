using YScript.Repl;

namespace YScript.ConsoleApp;

/// <summary>
/// Boucle interactive de la console : affichage, complétion et historique
/// viennent du moteur partagé <see cref="ScriptReplEngine"/>.
/// </summary>
internal class ConsoleReplEngine(IScript script) : ScriptReplEngine(script)
{
	protected override void DisplayPrompt()
	{
		Script.WriteString(GetPrompt() + " ");
	}

	/// <summary>
	/// Annule la saisie en cours (Ctrl+C) sans terminer la session.
	/// </summary>
	public void CancelCurrentInput()
	{
		ResetInput();
		DisplayPrompt();
	}
}
