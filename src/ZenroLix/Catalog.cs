/*
 * Keeps item specs in insertion order and in a case-insensitive id lookup, and turns each spec's
 * BuildModel into a template once, placing loose templates under Models.Root and logging any build
 * that throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ZenroLix;

/// <summary>Every item spec, listed and looked up by id, with the template models built from them.</summary>
public static class Catalog
{
	public static readonly List<ItemSpec> Items = new();
	public static readonly Dictionary<string, ItemSpec> ById = new(StringComparer.OrdinalIgnoreCase);

	public static void Add(ItemSpec s)
	{
		Items.Add(s);
		// A repeated id replaces the lookup entry, but both specs stay in Items.
		ById[s.Id] = s;
	}

	public static ItemSpec Get(string id)
		=> !string.IsNullOrEmpty(id) && ById.TryGetValue(id, out var s) ? s : null;

	public static void BuildTemplates()
	{
		foreach (var spec in Items)
		{
			if (spec.Template != null || spec.BuildModel == null) continue;
			try
			{
				spec.Template = spec.BuildModel();
				if (spec.Template != null && spec.Template.transform.parent == null)
					spec.Template.transform.SetParent(Models.Root, false);
			}
			catch (Exception e) { Kit.Log?.Error($"Couldn't build the {spec.Name} model: {e.Message}"); }
		}
	}
}
