// The tools DocStateInvalidationPolicy names through a type's Name: each type carries the tool's wire name,
// so a renamed tool breaks the build rather than the policy.
#pragma warning disable CS8981 // the type names are the tools' lower-case wire names
namespace Vellafen.AddIn.Core.DynamicContext;

/// <summary>
/// Each type is a static class holding only a const Name produced by nameof of the class itself, so
/// the string always equals the identifier. A static class cannot be instantiated, and a constant
/// is compiled into each place that reads it, so renaming the class changes every reference in the
/// same build.
/// </summary>
internal static class get_doc_meta { public const string Name = nameof(get_doc_meta); }
internal static class get_document_display_material { public const string Name = nameof(get_document_display_material); }
internal static class list_configurations { public const string Name = nameof(list_configurations); }
/// <summary>
/// The remaining types follow the same one-line shape for the feature-creating and feature-editing
/// tools. Adding a tool means one more line whose class name is spelled exactly as the tool's wire
/// name, since nameof copies it unchanged into Name.
/// </summary>
internal static class create_boss_extrude { public const string Name = nameof(create_boss_extrude); }
internal static class create_cut_extrude { public const string Name = nameof(create_cut_extrude); }
internal static class create_revolve_boss { public const string Name = nameof(create_revolve_boss); }
internal static class create_revolve_cut { public const string Name = nameof(create_revolve_cut); }
internal static class create_sweep { public const string Name = nameof(create_sweep); }
internal static class create_loft { public const string Name = nameof(create_loft); }
internal static class create_fillet { public const string Name = nameof(create_fillet); }
internal static class create_chamfer { public const string Name = nameof(create_chamfer); }
internal static class create_shell { public const string Name = nameof(create_shell); }
internal static class create_draft { public const string Name = nameof(create_draft); }
internal static class create_rib { public const string Name = nameof(create_rib); }
internal static class create_sheet_metal_base_flange { public const string Name = nameof(create_sheet_metal_base_flange); }
internal static class create_hole_wizard { public const string Name = nameof(create_hole_wizard); }
internal static class edit_hole_wizard { public const string Name = nameof(edit_hole_wizard); }
internal static class set_hole_diameter { public const string Name = nameof(set_hole_diameter); }
internal static class create_linear_pattern { public const string Name = nameof(create_linear_pattern); }
internal static class create_circular_pattern { public const string Name = nameof(create_circular_pattern); }
internal static class create_mirror_feature { public const string Name = nameof(create_mirror_feature); }
internal static class edit_extrude { public const string Name = nameof(edit_extrude); }
internal static class edit_fillet { public const string Name = nameof(edit_fillet); }
internal static class edit_chamfer { public const string Name = nameof(edit_chamfer); }
