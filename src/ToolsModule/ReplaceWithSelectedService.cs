/*
 * Supports replacing component occurrences in an Inventor assembly with another file. The code
 * obtains one candidate occurrence, either from the current selection or from an interactive pick,
 * and applies the same three checks to it: it must be first-level, not virtual, and not backed by
 * the assembly's own file. From that occurrence, GetOccurrenceFileName resolves the saved file
 * path. FindSameFileFirstLevelOccurrences then gathers every top-level occurrence of that file so
 * the matches can be highlighted. ReplaceWithSelected checks every occurrence before replacing
 * any, and updates the assembly once at the end.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Inventor;

namespace ToolsModule;

/// <summary>
/// SourceFilePath must not be blank and OccurrencesToReplace must be non-empty and first-level;
/// ReplaceWithSelected enforces both before changing anything.
/// </summary>
internal sealed record ReplaceWithSelectedRequest(
    AssemblyDocument AssemblyDocument,
    IReadOnlyList<ComponentOccurrence> OccurrencesToReplace,
    string SourceFilePath);

/// <summary>
/// Canceled covers both an abandoned pick and a pick rejected by one of the checks.
/// </summary>
internal enum PickOccurrenceResultStatus
{
    Canceled,
    Selected
}

/// <summary>
/// Occurrence is non-null only when Status is Selected.
/// </summary>
internal sealed record PickOccurrenceResult(
    PickOccurrenceResultStatus Status,
    ComponentOccurrence? Occurrence);

internal static class ReplaceWithSelectedService
{
    /// <summary>
    /// Returns an occurrence only when exactly one item is selected and it passes all three checks.
    /// SelectSet is indexed from 1, so item 1 is that single entry. Any exception is swallowed and
    /// reported as null.
    /// </summary>
    internal static ComponentOccurrence? TryGetPreselectedFirstLevelOccurrence(AssemblyDocument assemblyDocument)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);

        try
        {
            if (assemblyDocument.SelectSet.Count != 1)
            {
                return null;
            }

            if (assemblyDocument.SelectSet[1] is not ComponentOccurrence occurrence)
            {
                return null;
            }

            if (!IsFirstLevelOccurrence(assemblyDocument, occurrence))
            {
                return null;
            }

            if (IsVirtualComponent(occurrence))
            {
                return null;
            }

            if (IsActiveTopAssembly(assemblyDocument, occurrence))
            {
                return null;
            }

            return occurrence;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Prompts for a single assembly occurrence and applies the same checks as the preselection
    /// path. Here each rejection first shows a message box and then returns Canceled.
    /// </summary>
    internal static PickOccurrenceResult PickFirstLevelOccurrence(
        Inventor.Application invApp,
        AssemblyDocument assemblyDocument,
        string prompt)
    {
        ArgumentNullException.ThrowIfNull(invApp);
        ArgumentNullException.ThrowIfNull(assemblyDocument);

        object? picked;
        try
        {
            // The selection set is cleared before picking, so any prior selection is gone even
            // when the pick is canceled.
            assemblyDocument.SelectSet.Clear();
            picked = invApp.CommandManager.Pick(SelectionFilterEnum.kAssemblyOccurrenceFilter, prompt);
        }
        catch
        {
            // Any exception from clearing or picking is reported as Canceled rather than thrown.
            return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
        }

        // A null result or a picked object that is not an occurrence also maps to Canceled,
        // without a message.
        if (picked is not ComponentOccurrence occurrence)
        {
            return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
        }

        if (!IsFirstLevelOccurrence(assemblyDocument, occurrence))
        {
            MessageBox.Show(
                "Only first-level assembly components can be selected.",
                "Replace selected",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
        }

        if (IsVirtualComponent(occurrence))
        {
            MessageBox.Show(
                "Virtual components cannot be used for replacement.",
                "Replace selected",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
        }

        if (IsActiveTopAssembly(assemblyDocument, occurrence))
        {
            MessageBox.Show(
                "The active top assembly cannot be used for replacement.",
                "Replace selected",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return new PickOccurrenceResult(PickOccurrenceResultStatus.Canceled, null);
        }

        return new PickOccurrenceResult(PickOccurrenceResultStatus.Selected, occurrence);
    }

    /// <summary>
    /// Makes the occurrence the only selected item; failures are ignored, leaving the selection
    /// possibly cleared.
    /// </summary>
    internal static void SelectOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(occurrence);

        try
        {
            assemblyDocument.SelectSet.Clear();
            assemblyDocument.SelectSet.Select(occurrence);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Throws instead of returning null, so callers that scan many occurrences must catch per item.
    /// An unsaved document has a blank FullFileName and is rejected.
    /// </summary>
    internal static string GetOccurrenceFileName(ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);

        Document document = occurrence.Definition.Document as Document
            ?? throw new InvalidOperationException("The selected component document could not be resolved.");

        string fileName = document.FullFileName;
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidOperationException("The selected component must be saved before it can be used.");
        }

        return fileName;
    }

    internal static string GetOccurrenceDisplayName(ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        try
        {
            Document? document = occurrence.Definition.Document as Document;
            // Falls back to the occurrence name when the definition is not a Document, its
            // DisplayName is null, or reading it throws.
            return document?.DisplayName ?? occurrence.Name;
        }
        catch
        {
            return occurrence.Name;
        }
    }

    /// <summary>
    /// Compares file paths with OrdinalIgnoreCase, so "C:\A\Bolt.ipt" matches "c:\a\BOLT.IPT". The
    /// target itself is included when it is top-level. Only the target's lookup can throw here;
    /// candidates whose file cannot be resolved are skipped.
    /// </summary>
    internal static IReadOnlyList<ComponentOccurrence> FindSameFileFirstLevelOccurrences(
        AssemblyDocument assemblyDocument,
        ComponentOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(occurrence);

        string targetFileName = GetOccurrenceFileName(occurrence);
        List<ComponentOccurrence> matches = new();

        foreach (ComponentOccurrence candidate in assemblyDocument.ComponentDefinition.Occurrences)
        {
            try
            {
                string candidateFileName = GetOccurrenceFileName(candidate);
                if (string.Equals(candidateFileName, targetFileName, StringComparison.OrdinalIgnoreCase))
                {
                    matches.Add(candidate);
                }
            }
            catch
            {
            }
        }

        return matches;
    }

    internal static HighlightSet? HighlightOccurrences(
        AssemblyDocument assemblyDocument,
        IReadOnlyList<ComponentOccurrence> occurrences)
    {
        ArgumentNullException.ThrowIfNull(assemblyDocument);
        ArgumentNullException.ThrowIfNull(occurrences);

        // An empty list returns null without creating a highlight set.
        if (occurrences.Count == 0)
        {
            return null;
        }

        HighlightSet highlight = assemblyDocument.CreateHighlightSet();
        // The color is given as RGB 255, 160, 0.
        highlight.Color = (Color)assemblyDocument.Parent.TransientObjects.CreateColor(255, 160, 0);

        foreach (ComponentOccurrence occurrence in occurrences)
        {
            try
            {
                // Items that cannot be added are skipped, so the set may hold fewer items than
                // were passed in.
                highlight.AddItem(occurrence);
            }
            catch
            {
            }
        }

        return highlight;
    }

    internal static void ReplaceWithSelected(ReplaceWithSelectedRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.AssemblyDocument);
        ArgumentNullException.ThrowIfNull(request.OccurrencesToReplace);
        ArgumentException.ThrowIfNullOrWhiteSpace(request.SourceFilePath);

        // Validation runs in a separate loop first, so a non-first-level entry aborts before any
        // occurrence is replaced.
        if (request.OccurrencesToReplace.Count == 0)
        {
            throw new InvalidOperationException("No occurrences to replace.");
        }

        foreach (ComponentOccurrence occurrence in request.OccurrencesToReplace)
        {
            if (!IsFirstLevelOccurrence(request.AssemblyDocument, occurrence))
            {
                throw new InvalidOperationException(
                    $"Occurrence '{occurrence.Name}' is not a first-level assembly component.");
            }
        }

        foreach (ComponentOccurrence occurrence in request.OccurrencesToReplace)
        {
            try
            {
                // Passing false replaces only this occurrence; the loop visits each requested
                // occurrence itself. A failure stops the loop, leaving earlier replacements in
                // place and skipping the final Update.
                occurrence.Replace(request.SourceFilePath, false);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException(
                    $"Failed to replace occurrence '{occurrence.Name}': {ex.Message}",
                    ex);
            }
        }

        // A single Update follows all replacements instead of one per occurrence.
        request.AssemblyDocument.Update();
    }

    /// <summary>
    /// Returns true when the occurrence is the same object as a top-level occurrence. It also
    /// returns true when it has no ParentOccurrence and a top-level occurrence has the identical
    /// name by ordinal comparison. For example, a parentless "Bolt:1" matches a top-level "Bolt:1"
    /// even as a different object.
    /// </summary>
    private static bool IsFirstLevelOccurrence(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
    {
        foreach (ComponentOccurrence candidate in assemblyDocument.ComponentDefinition.Occurrences)
        {
            if (ReferenceEquals(candidate, occurrence) ||
                (occurrence.ParentOccurrence is null && string.Equals(candidate.Name, occurrence.Name, StringComparison.Ordinal)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A definition document type of kNoDocument marks a virtual component; if reading the type
    /// throws, the occurrence counts as not virtual.
    /// </summary>
    private static bool IsVirtualComponent(ComponentOccurrence occurrence)
    {
        try
        {
            return occurrence.DefinitionDocumentType == DocumentTypeEnum.kNoDocument;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true when the definition document's full path equals the assembly's own path,
    /// ignoring case. A non-Document definition or any exception yields false.
    /// </summary>
    private static bool IsActiveTopAssembly(AssemblyDocument assemblyDocument, ComponentOccurrence occurrence)
    {
        try
        {
            Document definitionDocument = occurrence.Definition.Document as Document;
            if (definitionDocument is null)
            {
                return false;
            }

            return string.Equals(
                definitionDocument.FullFileName,
                assemblyDocument.FullFileName,
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
