/*
 * Gender option with a display name and group, shown by name.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.VisualBasic;

namespace Valbenix.Desktop;

public sealed record GenderChoice(string Name, string Group)
{ public override string ToString() => Name; }
