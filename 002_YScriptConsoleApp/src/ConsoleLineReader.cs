using System.Text;
using YScript.Repl;

namespace YScript.ConsoleApp;

/// <summary>
/// Lecture de ligne interactive de la console : historique partagé avec le protocole
/// de lecture de ligne (<see cref="ScriptReplEngine.MovePrevHistory"/>, …) et annulation
/// via Ctrl+C. Les entrées redirigées retombent sur <see cref="Console.ReadLine"/>.
/// </summary>
internal static class ConsoleLineReader
{
	public enum Result
	{
		Line,
		Cancelled,
		Eof
	}

	public static (Result, string?) ReadLine(ScriptReplEngine repl)
	{
		if (Console.IsInputRedirected)
		{
			var redirected = Console.ReadLine();
			return redirected != null ? (Result.Line, redirected) : (Result.Eof, null);
		}

		var text = new StringBuilder();
		var cursor = 0;
		var startLeft = Console.CursorLeft;
		var startTop = Console.CursorTop;
		var shown = 0;
		var previousControlC = Console.TreatControlCAsInput;
		Console.TreatControlCAsInput = true;
		try
		{
			while (true)
			{
				var key = Console.ReadKey(true);
				// Only a bare Enter ends the line; Enter with a modifier falls through and, being
				// a control character, is ignored.
				if (key.Key == ConsoleKey.Enter && key.Modifiers == 0)
				{
					Console.WriteLine();
					return (Result.Line, text.ToString());
				}
				// This key is only seen because TreatControlCAsInput is set above; otherwise
				// CancelKeyPress would take it.
				if (key.Key == ConsoleKey.C && key.Modifiers == ConsoleModifiers.Control)
				{
					Console.WriteLine("^C");
					return (Result.Cancelled, null);
				}
				// Both Ctrl+Z and Ctrl+D end input, whatever the buffer holds; the typed text is
				// discarded.
				if ((key.Key == ConsoleKey.Z || key.Key == ConsoleKey.D) && key.Modifiers == ConsoleModifiers.Control)
				{
					Console.WriteLine();
					return (Result.Eof, null);
				}

				switch (key.Key)
				{
					case ConsoleKey.Backspace:
						if (cursor > 0)
						{
							text.Remove(cursor - 1, 1);
							cursor--;
							Render(startLeft, ref startTop, text, cursor, ref shown);
						}
						continue;
					case ConsoleKey.Delete:
						if (cursor < text.Length)
						{
							text.Remove(cursor, 1);
							Render(startLeft, ref startTop, text, cursor, ref shown);
						}
						continue;
					case ConsoleKey.LeftArrow:
						cursor = Math.Max(0, cursor - 1);
						Render(startLeft, ref startTop, text, cursor, ref shown);
						continue;
					case ConsoleKey.RightArrow:
						cursor = Math.Min(text.Length, cursor + 1);
						Render(startLeft, ref startTop, text, cursor, ref shown);
						continue;
					case ConsoleKey.Home:
						cursor = 0;
						Render(startLeft, ref startTop, text, cursor, ref shown);
						continue;
					case ConsoleKey.End:
						cursor = text.Length;
						Render(startLeft, ref startTop, text, cursor, ref shown);
						continue;
					// History lookups leave the buffer untouched when the previous entry is null.
					case ConsoleKey.UpArrow:
					{
						// Flèche haut : entrée précédente de l'historique commun.
						var previous = repl.MovePrevHistory();
						if (previous != null)
						{
							text.Clear();
							text.Append(previous);
							cursor = text.Length;
							Render(startLeft, ref startTop, text, cursor, ref shown);
						}
						continue;
					}
					// Unlike Up, a null result clears the buffer, so stepping past the newest
					// entry gives an empty line.
					case ConsoleKey.DownArrow:
					{
						// Flèche bas : entrée suivante ; revient à vide à la fin de l'historique.
						var next = repl.MoveNextHistory();
						text.Clear();
						if (next != null)
							text.Append(next);
						cursor = text.Length;
						Render(startLeft, ref startTop, text, cursor, ref shown);
						continue;
					}
				}

				// Other control keys (Tab, Escape, etc.) are dropped silently.
				if (!char.IsControl(key.KeyChar))
				{
					text.Insert(cursor, key.KeyChar);
					cursor++;
					Render(startLeft, ref startTop, text, cursor, ref shown);
				}
			}
		}
		finally
		{
			// Restored even on exception so the script's own Ctrl+C handling comes back once the
			// line is read.
			Console.TreatControlCAsInput = previousControlC;
		}
	}

	/// <summary>
	/// Redraws the whole line from its starting cell, blanks what is left of the longer line drawn
	/// before (<paramref name="shown"/> characters) and the rest of the current row, then places
	/// the cursor with wrap. E.g. width 80, startLeft 2, cursor 100: offset 102 gives left 22 and
	/// one row down. When the write scrolls the buffer, <paramref name="startTop"/> moves up with
	/// the line.
	/// </summary>
	private static void Render(int startLeft, ref int startTop, StringBuilder text, int cursor, ref int shown)
	{
		Console.CursorVisible = false;
		try
		{
			Console.SetCursorPosition(startLeft, startTop);
			var line = text.ToString().PadRight(shown);
			shown = text.Length;
			Console.Write(line);
			var width = Console.WindowWidth;
			var remaining = width - Console.CursorLeft;
			if (remaining > 0)
				Console.Write(new string(' ', remaining));
			// The row where the write ended, less the rows it wrapped over, is where the line starts.
			startTop = Console.CursorTop - (startLeft + line.Length + Math.Max(remaining, 0) - Console.CursorLeft) / width;
			var offset = startLeft + cursor;
			var left = offset % width;
			var top = startTop + offset / width;
			Console.SetCursorPosition(left, top);
		}
		finally
		{
			Console.CursorVisible = true;
		}
	}
}
