/*
 * Declares the editor's routed UI commands as shared static instances, each with a French display
 * text and one default key gesture. Menus, toolbars and command bindings can then all refer to the
 * same instance for each action.
 */
using System.Windows.Input;

namespace YScript.YEditor.Documents;

public static class EditorCommands
{
    /// <summary>
    /// The display text is what a menu item bound to the command shows. The single gesture in the
    /// collection becomes the command's default shortcut, here Ctrl+G.
    /// </summary>
    public static readonly RoutedUICommand GoToLine = new(
        "Atteindre la ligne", "GoToLine", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.G, ModifierKeys.Control) });

    public static readonly RoutedUICommand Find = new(
        "Rechercher", "Find", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.F, ModifierKeys.Control) });

    public static readonly RoutedUICommand Replace = new(
        "Remplacer", "Replace", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.H, ModifierKeys.Control) });

    /// <summary>
    /// F3 and Shift+F3 form a pair for moving forward and backward through search results.
    /// </summary>
    public static readonly RoutedUICommand FindNext = new(
        "Rechercher le suivant", "FindNext", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.F3) });

    public static readonly RoutedUICommand FindPrevious = new(
        "Rechercher le précédent", "FindPrevious", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.F3, ModifierKeys.Shift) });

    public static readonly RoutedUICommand Decompile = new(
        "Décompiler", "Decompile", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.F8) });

    public static readonly RoutedUICommand ToggleBreakpoint = new(
        "Basculer le point d'arrêt", "ToggleBreakpoint", typeof(EditorCommands),
        new InputGestureCollection { new KeyGesture(Key.F9) });
}
