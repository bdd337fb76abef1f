using System;
using System.Collections.Generic;
using System.Windows.Controls;

namespace LorsaDex;

public sealed partial class CleanerWindow : UserControl
{
	/// <summary>
	/// One cleanup rule; Standard rules are ticked by default, Roots yields the folders searched,
	/// Pattern filters file names, Hours is an age in hours, Deep means subfolders are searched too.
	/// </summary>
	private record Rule(int Group, string Name, bool Standard, string Impact, Func<IEnumerable<string>> Roots, string Pattern = "*", int Hours = 0, bool Deep = true, string? Process = null, bool Hidden = false, string? Action = null);
	/// <summary>
	/// One found entry, tied to the Rule that produced it, with size in bytes and timestamps.
	/// </summary>
	private record Item(Rule Rule, string Path, long Bytes, DateTime Created, DateTime Modified, string? Target = null, bool DefaultChecked = true);
	public sealed record GameStorageRow(string Store, string Name, double? GiB, string Basis, string Target);
}
