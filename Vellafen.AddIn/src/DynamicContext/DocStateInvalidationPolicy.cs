/*
 * Decides whether a cached read-tool result stays valid after a mutating tool runs. Tools that
 * write only to disk spare every read except those that read the on-disk document. Geometry-only
 * mutations spare a small fixed set of reads. Any other mutation invalidates every read. All tool
 * names are compared without regard to case.
 */
using System;
using System.Collections.Generic;

namespace Vellafen.AddIn.Core.DynamicContext;

public static class DocStateInvalidationPolicy
{
    /// <summary>
    /// Reads whose results a geometry-only edit leaves in place.
    /// </summary>
    private static readonly HashSet<string> SurvivesAGeometryEdit =
        new(StringComparer.OrdinalIgnoreCase)
        {
            get_doc_meta.Name,
            get_document_display_material.Name,
            list_configurations.Name,
        };

    /// <summary>
    /// get_doc_meta appears both here and in SurvivesAGeometryEdit, so it outlives a geometry edit
    /// but not a disk write.
    /// </summary>
    private static readonly HashSet<string> ReadsTheDocumentOnDisk =
        new(StringComparer.OrdinalIgnoreCase) { get_doc_meta.Name };

    /// <summary>
    /// Example: list_configurations survives create_fillet and also survives a disk-only write.
    /// get_doc_meta survives create_fillet but not a disk-only write. Any read after a mutation
    /// that is neither disk-only nor geometry-only is dropped.
    /// </summary>
    public static bool ReadSurvives(string readToolName, string mutatingToolName)
        => AgentToolRegistry.WritesOnlyToDisk(mutatingToolName)
            ? !ReadsTheDocumentOnDisk.Contains(readToolName)
            : IsGeometryOnlyMutation(mutatingToolName)
                && SurvivesAGeometryEdit.Contains(readToolName);

    /// <summary>
    /// Blank names give false, so an empty tool name invalidates cached reads.
    /// </summary>
    public static bool IsGeometryOnlyMutation(string toolName)
        => !string.IsNullOrWhiteSpace(toolName) && ChangesGeometryOnly.Contains(toolName);

    /// <summary>
    /// Mutations treated as changing only part geometry, leaving the reads in SurvivesAGeometryEdit
    /// valid.
    /// </summary>
    private static readonly HashSet<string> ChangesGeometryOnly =
        new(StringComparer.OrdinalIgnoreCase)
        {
            create_boss_extrude.Name,
            create_cut_extrude.Name,
            create_revolve_boss.Name,
            create_revolve_cut.Name,
            create_sweep.Name,
            create_loft.Name,
            create_fillet.Name,
            create_chamfer.Name,
            create_shell.Name,
            create_draft.Name,
            create_rib.Name,
            create_sheet_metal_base_flange.Name,
            create_hole_wizard.Name,
            edit_hole_wizard.Name,
            set_hole_diameter.Name,
            create_linear_pattern.Name,
            create_circular_pattern.Name,
            create_mirror_feature.Name,
            edit_extrude.Name,
            edit_fillet.Name,
            edit_chamfer.Name,
            "delete_feature",
        };
}
