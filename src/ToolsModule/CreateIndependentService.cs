/*
 * Copies a first-level component of an open Inventor assembly to a new model file and points
 * occurrences at that copy, optionally copying the component's same-named drawings and repointing
 * their views too. Callers first get the target occurrence, either from a single preselection or
 * from an interactive pick. They then pick a new path in one of three ways: the Save Copy As
 * dialog, a suggested incremented name, or a file number from a Vault numbering scheme. Finally
 * they pass a CreateIndependentRequest to CreateIndependent. Vault is reached only through
 * reflection: TryGetVaultContext finds a live connection object and wraps its document and
 * numbering services, which the scheme and number methods call by name. Many helpers catch
 * exceptions and return null, an empty list or false, so callers must read those results as "not
 * available".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Inventor;
using Application = Inventor.Application;
using Environment = System.Environment;
using File = System.IO.File;
using Path = System.IO.Path;

namespace ToolsModule
{
    /// <summary>
    /// Stateless helpers; every method takes the Inventor objects it works on as arguments, and
    /// nothing is cached between calls.
    /// </summary>
    internal static class CreateIndependentService
    {
        internal const string VaultNumberPlaceholder = "******";
        internal static bool HasPreselectedOccurrence(AssemblyDocument assemblyDocument)
        {
            // The null check sits outside the try so a null argument still throws instead of
            // reading as "no selection".
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            try
            {
                // Inventor's SelectSet is indexed from 1, so [1] is the only selected item when
                // Count is 1. If several items are selected, the result is false even when all of
                // them are occurrences.
                return assemblyDocument.SelectSet.Count == 1 &&
                       assemblyDocument.SelectSet[1] is ComponentOccurrence;
            }
            catch
            {
                // Any COM failure while reading the selection is treated as "nothing usable
                // preselected".
                return false;
            }
        }
        internal static ComponentOccurrence TryGetPreselectedFirstLevelOccurrence(AssemblyDocument assemblyDocument)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            try
            {
                if (assemblyDocument.SelectSet.Count != 1)
                {
                    return null;
                }
                // The selected item may be a face, edge or other object, so the cast can yield
                // null. Null and nested occurrences both give a null result, which leaves the
                // caller to fall back to PickFirstLevelOccurrence.
                var selected = assemblyDocument.SelectSet[1] as ComponentOccurrence;
                return selected is null
                    ? null
                    : IsFirstLevelOccurrence(assemblyDocument, selected)
                        ? selected
                        : null;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Runs an interactive pick limited to assembly occurrences. It returns null when the user
        /// cancels, when picking fails, or when the picked occurrence is not a direct child of
        /// assemblyDocument; only the last case shows a message.
        /// </summary>
        internal static ComponentOccurrence PickFirstLevelOccurrence(
            Application invApp,
            AssemblyDocument assemblyDocument,
            string prompt)
        {
            ArgumentNullException.ThrowIfNull(invApp);
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            object picked;
            try
            {
                // The selection is cleared first so an existing selection does not interfere with
                // the pick.
                assemblyDocument.SelectSet.Clear();
                picked = invApp.CommandManager.Pick(
                    SelectionFilterEnum.kAssemblyOccurrenceFilter,
                    prompt);
            }
            catch
            {
                // Errors from the pick call, such as a pick interrupted by the user, become a null
                // result rather than propagating.
                return null;
            }
            // This also handles a cancelled pick that returns null rather than throwing.
            if (picked is not ComponentOccurrence occurrence)
            {
                return null;
            }
            // The occurrence filter can still return an occurrence from deeper in the tree, so
            // first-level membership is checked again here.
            if (!IsFirstLevelOccurrence(assemblyDocument, occurrence))
            {
                MessageBox.Show(
                    "Only first-level assembly components can be selected.",
                    "Create independent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return null;
            }
            return occurrence;
        }
        internal static void SelectOccurrence(
            AssemblyDocument assemblyDocument,
            ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(occurrence);
            try
            {
                // Clearing first leaves the given occurrence as the only selected item, which is
                // the state HasPreselectedOccurrence and TryGetPreselectedFirstLevelOccurrence
                // test for.
                assemblyDocument.SelectSet.Clear();
                assemblyDocument.SelectSet.Select(occurrence);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Returns the full path of the file behind the occurrence. It throws
        /// InvalidOperationException when the definition's document cannot be cast to Document, or
        /// when the document has never been saved and so has no path.
        /// FindSameFileFirstLevelOccurrences relies on that throw to skip such occurrences.
        /// </summary>
        internal static string GetOccurrenceFileName(ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(occurrence);
            var document = occurrence.Definition.Document as Document
                ?? throw new InvalidOperationException(
                    "The selected component document could not be resolved.");
            var fileName = document.FullFileName;
            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new InvalidOperationException(
                    "The selected component must be saved before it can be copied.");
            }
            return fileName;
        }
        internal static string GetComponentFolder(ComponentOccurrence occurrence)
        {
            // This exception is not caught, so an unsaved component throws from here as well.
            var folder = Path.GetDirectoryName(GetOccurrenceFileName(occurrence));
            // A null or empty directory part, as for a root path or a bare file name, falls back
            // to My Documents so callers always get a folder.
            return string.IsNullOrWhiteSpace(folder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : folder;
        }
        internal static string GetAssemblyFolder(AssemblyDocument assemblyDocument)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            // An unsaved assembly has an empty FullFileName, which yields no directory and so also
            // ends in My Documents.
            var folder = Path.GetDirectoryName(assemblyDocument.FullFileName);
            return string.IsNullOrWhiteSpace(folder)
                ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                : folder;
        }
        /// <summary>
        /// Builds a default new name by incrementing the file name's trailing number and keeping
        /// its zero padding. For example, "Bracket009" splits into "Bracket" and "009", 9+1 gives
        /// "10", which is padded to "010", giving "Bracket010". "Part99" becomes "Part100", because
        /// padding never shortens. A name with no trailing digits, such as "Frame", gets an
        /// underscore: "Frame_".
        /// </summary>
        internal static string GetSuggestedFileNameWithoutExtension(string originalFilePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(originalFilePath);
            var baseName = Path.GetFileNameWithoutExtension(originalFilePath);
            // A path like ".ipt" has an empty base name, so "Component" is used, giving
            // "Component_".
            if (string.IsNullOrWhiteSpace(baseName))
            {
                baseName = "Component";
            }
            var digitStart = baseName.Length;
            // Walks back from the end over the run of trailing digits; digitStart ends at the
            // index of the first of them.
            while (digitStart > 0 && char.IsDigit(baseName[digitStart - 1]))
            {
                digitStart--;
            }
            if (digitStart < baseName.Length)
            {
                var prefix = baseName[..digitStart];
                var numberText = baseName[digitStart..];
                // A digit run too long for a long (more than 19 digits) fails to parse and drops
                // to the underscore form below.
                if (long.TryParse(numberText, out var number))
                {
                    var nextNumber = (number + 1).ToString().PadLeft(numberText.Length, '0');
                    return prefix + nextNumber;
                }
            }
            return baseName + "_";
        }
        /// <summary>
        /// Combines a folder, a bare file name and the original file's extension into a candidate
        /// path. It returns null instead of throwing when any input is blank, when the original is
        /// not .ipt or .iam, or when the name holds a character not allowed in file names. For
        /// example, "C:\A\Bolt.IPT", " D:\Out " and " Bolt2 " give "D:\Out\Bolt2.ipt".
        /// </summary>
        internal static string BuildNewFilePath(
            string originalFilePath,
            string folder,
            string fileNameWithoutExtension)
        {
            if (string.IsNullOrWhiteSpace(originalFilePath) ||
                string.IsNullOrWhiteSpace(folder) ||
                string.IsNullOrWhiteSpace(fileNameWithoutExtension))
            {
                return null;
            }
            var extension = Path.GetExtension(originalFilePath);
            if (!IsInventorModelExtension(extension))
            {
                return null;
            }
            // Only surrounding whitespace is trimmed. Inner characters are checked, not replaced,
            // so a single bad character rejects the whole name.
            var cleanName = fileNameWithoutExtension.Trim();
            foreach (var invalidCharacter in Path.GetInvalidFileNameChars())
            {
                if (cleanName.Contains(invalidCharacter, StringComparison.Ordinal))
                {
                    return null;
                }
            }
            return Path.Combine(
                folder.Trim(),
                cleanName + extension.ToLowerInvariant());
        }
        /// <summary>
        /// Shows Inventor's save dialog pre-filled with a proposed path and returns the chosen
        /// path, or null if the user cancels. It throws only for null or blank arguments, for a
        /// non-model original, or when Inventor cannot create the dialog.
        /// </summary>
        internal static string ShowSaveCopyAsDialog(
            Application invApp,
            string originalFilePath,
            string folder,
            string fileNameWithoutExtension)
        {
            ArgumentNullException.ThrowIfNull(invApp);
            ArgumentException.ThrowIfNullOrWhiteSpace(originalFilePath);
            var extension = Path.GetExtension(originalFilePath).ToLowerInvariant();
            if (!IsInventorModelExtension(extension))
            {
                throw new InvalidOperationException(
                    "Only Inventor part and assembly files can be copied.");
            }
            // If the caller's folder and name do not form a valid path, it proposes the
            // incremented name instead, placed in the caller's folder when that folder exists and
            // in My Documents otherwise.
            var suggestedPath = BuildNewFilePath(
                originalFilePath,
                folder,
                fileNameWithoutExtension)
                ?? Path.Combine(
                    GetExistingFolderOrDocuments(folder),
                    GetSuggestedFileNameWithoutExtension(originalFilePath) + extension);
            invApp.CreateFileDialog(out var fileDialog);
            if (fileDialog is null)
            {
                throw new InvalidOperationException(
                    "Inventor could not create a file dialog.");
            }
            fileDialog.DialogTitle = "Create independent - Save Copy As";
            // The filter offers only the original's own file type, which keeps the extension check
            // in CreateIndependent from failing on a typical choice.
            fileDialog.Filter = extension == ".iam"
                ? "Inventor Assemblies (*.iam)|*.iam"
                : "Inventor Parts (*.ipt)|*.ipt";
            // The initial directory is checked for existence because the caller's folder may be
            // missing; the full proposed path still goes in FileName.
            fileDialog.InitialDirectory = GetExistingFolderOrDocuments(Path.GetDirectoryName(suggestedPath));
            fileDialog.FileName = suggestedPath;
            // With CancelError set, Cancel makes ShowSave throw, and the catch below turns that
            // into null.
            fileDialog.CancelError = true;
            try
            {
                fileDialog.ShowSave();
            }
            catch
            {
                return null;
            }
            var selectedPath = fileDialog.FileName;
            if (string.IsNullOrWhiteSpace(selectedPath))
            {
                return null;
            }
            // A typed name with a different extension is not replaced; the model extension is
            // appended. For example, "Part.txt" becomes "Part.txt.ipt", which guarantees the
            // extension check in CreateIndependent passes.
            if (!string.Equals(
                    Path.GetExtension(selectedPath),
                    extension,
                    StringComparison.OrdinalIgnoreCase))
            {
                selectedPath += extension;
            }
            return selectedPath;
        }
        /// <summary>
        /// A cheap yes/no over the same full discovery that the other Vault methods perform, so
        /// each call repeats that discovery.
        /// </summary>
        internal static bool IsVaultNumberingAvailable(Application invApp)
        {
            try
            {
                // The null check is inside the try, so a null application gives false instead of
                // throwing.
                ArgumentNullException.ThrowIfNull(invApp);
                return TryGetVaultContext(invApp) is not null;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Lists the activated file numbering schemes, default ones first. It returns an empty list
        /// whether Vault is unreachable, the service shape is not as expected, or the call fails,
        /// so the optional log is the only way to tell these apart.
        /// </summary>
        internal static IReadOnlyList<VaultScheme> GetAvailableVaultSchemes(
            Application invApp,
            Action<string> log = null)
        {
            ArgumentNullException.ThrowIfNull(invApp);
            try
            {
                log?.Invoke("[VaultSchemes] Starting scheme discovery...");
                var context = TryGetVaultContext(invApp, log);
                if (context is null)
                {
                    log?.Invoke("[VaultSchemes] No Vault context found — not connected or add-in not active.");
                    return Array.Empty<VaultScheme>();
                }
                log?.Invoke($"[VaultSchemes] Got context. NumberingService type: {context.NumberingService.GetType().FullName}");
                return GetSchemesFromNumberingService(context.NumberingService, log);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[VaultSchemes] Exception during scheme discovery: {ex}");
                return Array.Empty<VaultScheme>();
            }
        }
        /// <summary>
        /// Gets the next file number from Vault and turns it into a path in folder that keeps the
        /// original's extension. A negative schemeId means "pick one": the first default scheme in
        /// the sorted list, or failing that the first scheme. Missing Vault, missing schemes and an
        /// empty number throw. The final step can still return null if BuildNewFilePath rejects the
        /// number, for example when it contains characters not allowed in file names.
        /// </summary>
        internal static string ResolveVaultNumberedFilePath(
            Application invApp,
            string originalFilePath,
            string folder,
            long schemeId = -1,
            Action<string> log = null)
        {
            ArgumentNullException.ThrowIfNull(invApp);
            ArgumentException.ThrowIfNullOrWhiteSpace(originalFilePath);
            var context = TryGetVaultContext(invApp, log);
            if (context is null)
            {
                throw new InvalidOperationException(
                    "Vault numbering is not available. Sign in to Vault and try again, or clear the Vault numbering option.");
            }
            if (schemeId < 0)
            {
                var schemes = GetSchemesFromNumberingService(context.NumberingService, log);
                // Schemes come back sorted with defaults first and then by name, so with several
                // defaults this takes the alphabetically first one.
                var scheme = schemes.FirstOrDefault(s => s.IsDefault) ?? schemes.FirstOrDefault();
                if (scheme is null)
                {
                    throw new InvalidOperationException(
                        "No activated Vault file numbering scheme found. Activate a numbering scheme in Vault first.");
                }
                schemeId = scheme.Id;
            }
            log?.Invoke($"[VaultNumber] Calling GenerateFileNumber with schemeId={schemeId}");
            var numberedFileName = GenerateFileNumber(context.DocumentService, schemeId, log);
            if (string.IsNullOrWhiteSpace(numberedFileName))
            {
                throw new InvalidOperationException(
                    "Vault did not return a file number.");
            }
            log?.Invoke($"[VaultNumber] Generated number: '{numberedFileName}'");
            return BuildNewFilePath(originalFilePath, folder, numberedFileName);
        }
        /// <summary>
        /// Calls the DocumentService's two-parameter GenerateFileNumber through reflection. The
        /// first argument is the scheme id, and the second is a one-element array holding an empty
        /// string. Every failure gives an empty string, which the caller reports as "no number".
        /// </summary>
        private static string GenerateFileNumber(
            object documentService,
            long schemeId,
            Action<string> log = null)
        {
            // The first public method with that name and two parameters is used; other overloads
            // are not considered.
            var method = documentService.GetType()
                .GetMethods()
                .FirstOrDefault(m => m.Name == "GenerateFileNumber" && m.GetParameters().Length == 2);
            if (method is null)
            {
                log?.Invoke("[VaultNumber] GenerateFileNumber(2-param) method not found on DocumentService.");
                return string.Empty;
            }
            var param0Type = method.GetParameters()[0].ParameterType;
            // The id is narrowed to int when the method's first parameter is an int, because
            // Invoke does not convert a boxed long to int by itself.
            object schemeArg = param0Type == typeof(int) ? (int)schemeId : schemeId;
            log?.Invoke($"[VaultNumber] GenerateFileNumber param[0] type: {param0Type.Name}, arg value: {schemeArg}");
            try
            {
                var result = method.Invoke(documentService, new object[] { schemeArg, new[] { "" } });
                log?.Invoke($"[VaultNumber] GenerateFileNumber returned: '{result}'");
                return result as string ?? string.Empty;
            }
            catch (Exception ex)
            {
                // Reflection wraps exceptions thrown by the target in TargetInvocationException,
                // so the inner message is the useful one to log.
                log?.Invoke($"[VaultNumber] GenerateFileNumber invoke exception: {ex.InnerException?.Message ?? ex.Message}");
                return string.Empty;
            }
        }
        /// <summary>
        /// Collects the direct children of the assembly whose file path matches the given
        /// occurrence's path, ignoring case. The given occurrence is included when it is itself
        /// first-level. Children whose document cannot be resolved, or has never been saved, are
        /// skipped because GetOccurrenceFileName throws for them.
        /// </summary>
        internal static IReadOnlyList<ComponentOccurrence> FindSameFileFirstLevelOccurrences(
            AssemblyDocument assemblyDocument,
            ComponentOccurrence occurrence)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(occurrence);
            // Unlike the candidates below, a failure on the target itself is not caught and
            // reaches the caller.
            var targetFileName = GetOccurrenceFileName(occurrence);
            var matches = new List<ComponentOccurrence>();
            foreach (ComponentOccurrence candidate in assemblyDocument.ComponentDefinition.Occurrences)
            {
                try
                {
                    var fileName = GetOccurrenceFileName(candidate);
                    if (string.Equals(
                            fileName,
                            targetFileName,
                            StringComparison.OrdinalIgnoreCase))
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
        /// <summary>
        /// Puts the given occurrences into a new highlight set on the assembly and returns it, or
        /// returns null for an empty list. The caller holds the returned set to clear the highlight
        /// later. Occurrences that refuse to be added are skipped quietly.
        /// </summary>
        internal static HighlightSet HighlightOccurrences(
            AssemblyDocument assemblyDocument,
            IReadOnlyList<ComponentOccurrence> occurrences)
        {
            ArgumentNullException.ThrowIfNull(assemblyDocument);
            ArgumentNullException.ThrowIfNull(occurrences);
            if (occurrences.Count == 0)
            {
                return null;
            }
            var highlightSet = assemblyDocument.CreateHighlightSet();
            highlightSet.Color = assemblyDocument.Parent.TransientObjects
                .CreateColor(255, 160, 0);
            foreach (ComponentOccurrence occurrence in occurrences)
            {
                try
                {
                    highlightSet.AddItem(occurrence);
                }
                catch
                {
                }
            }
            return highlightSet;
        }
        /// <summary>
        /// Looks beside the model for drawings with the same base name, .idw first and then .dwg.
        /// For example, "C:\P\Shaft.ipt" checks "C:\P\Shaft.idw" and "C:\P\Shaft.dwg", and the
        /// result holds zero, one or two paths in that order.
        /// </summary>
        internal static IReadOnlyList<string> GetMatchingDrawingPaths(string originalFilePath)
        {
            if (string.IsNullOrWhiteSpace(originalFilePath))
            {
                return Array.Empty<string>();
            }
            var matchingDrawingPaths = new List<string>();
            AddMatchingDrawingPath(matchingDrawingPaths, originalFilePath, ".idw");
            AddMatchingDrawingPath(matchingDrawingPaths, originalFilePath, ".dwg");
            return matchingDrawingPaths;
        }
        /// <summary>
        /// Gives a short label of the drawing types found, such as ".idw, .dwg", or null when there
        /// are none, which callers can show next to the drawing option.
        /// </summary>
        internal static string GetMatchingDrawingStatus(string originalFilePath)
        {
            var drawingPaths = GetMatchingDrawingPaths(originalFilePath);
            return drawingPaths.Count == 0
                ? null
                : string.Join(", ", drawingPaths.Select(Path.GetExtension));
        }
        /// <summary>
        /// Runs the whole operation, checking every input before it changes anything. It saves a
        /// copy of the component's document to the new path, then replaces the chosen occurrences
        /// with that file, then copies and repoints any drawings if asked, and finally updates the
        /// assembly. Order matters: the new file must exist before Replace can load it. A drawing
        /// name clash is found only after the model copy and replacement are done.
        /// </summary>
        internal static void CreateIndependent(CreateIndependentRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ArgumentNullException.ThrowIfNull(request.AssemblyDocument);
            ArgumentNullException.ThrowIfNull(request.Occurrence);
            ArgumentException.ThrowIfNullOrWhiteSpace(request.NewFilePath);
            // Nested occurrences cannot be replaced from this assembly's top-level collection, so
            // they are refused up front.
            if (!IsFirstLevelOccurrence(request.AssemblyDocument, request.Occurrence))
            {
                throw new InvalidOperationException(
                    "Only first-level assembly components can be copied.");
            }
            var originalFilePath = GetOccurrenceFileName(request.Occurrence);
            var originalExtension = Path.GetExtension(originalFilePath);
            var newExtension = Path.GetExtension(request.NewFilePath);
            if (!string.Equals(originalExtension, newExtension, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The new file must use the same Inventor file extension as the original component.");
            }
            // Full paths are compared, so relative or differently spelled forms of the same file
            // are also caught.
            if (string.Equals(
                    Path.GetFullPath(originalFilePath),
                    Path.GetFullPath(request.NewFilePath),
                    StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The new file path must be different from the original file path.");
            }
            var destinationFolder = Path.GetDirectoryName(request.NewFilePath);
            if (string.IsNullOrWhiteSpace(destinationFolder))
            {
                throw new InvalidOperationException(
                    "The destination folder is not valid.");
            }
            // Missing destination folders are created before the existence check, so a nonexistent
            // folder is not an error.
            Directory.CreateDirectory(destinationFolder);
            if (File.Exists(request.NewFilePath))
            {
                throw new IOException(
                    "A file with the new name already exists.");
            }
            var componentDocument = request.Occurrence.Definition.Document as Document
                ?? throw new InvalidOperationException(
                    "The selected component document could not be resolved.");
            // The matching occurrences are gathered while they all still point to the original
            // file, which is what identifies them as matches.
            var occurrencesToReplace = request.ReplaceAllOccurrences
                ? FindSameFileFirstLevelOccurrences(request.AssemblyDocument, request.Occurrence)
                : new[] { request.Occurrence };
            // The second argument asks Inventor to save a copy: the open document keeps its
            // original file name, and other references to the original stay as they are.
            componentDocument.SaveAs(request.NewFilePath, true);
            foreach (ComponentOccurrence occurrence in occurrencesToReplace)
            {
                // Passing false replaces just this occurrence. Replace-all is done by the loop
                // over the occurrences gathered above, so it stays limited to first-level ones.
                occurrence.Replace(request.NewFilePath, false);
            }
            if (request.CopyDrawing)
            {
                CopyDrawingsIfAvailable(
                    request.AssemblyDocument,
                    originalFilePath,
                    request.NewFilePath,
                    request.KeepCopiedDrawingOpen);
            }
            // The final update makes the assembly reflect the swapped components.
            request.AssemblyDocument.Update();
        }
        /// <summary>
        /// An occurrence counts as first-level if it is the same object as one in the assembly's
        /// top-level collection, or if it has no parent occurrence and its name matches a top-level
        /// occurrence exactly (case-sensitive). The name test covers a different wrapper for the
        /// same component.
        /// </summary>
        private static bool IsFirstLevelOccurrence(
            AssemblyDocument assemblyDocument,
            ComponentOccurrence occurrence)
        {
            foreach (ComponentOccurrence firstLevelOccurrence
                in assemblyDocument.ComponentDefinition.Occurrences)
            {
                if (ReferenceEquals(firstLevelOccurrence, occurrence) ||
                    (occurrence.ParentOccurrence is null &&
                    string.Equals(
                        firstLevelOccurrence.Name,
                        occurrence.Name,
                        StringComparison.Ordinal)))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Copies each drawing found next to the source model. A failure in one drawing stops the
        /// loop and propagates, so any drawings not yet reached are not copied.
        /// </summary>
        private static void CopyDrawingsIfAvailable(
            AssemblyDocument assemblyDocument,
            string sourceFilePath,
            string newFilePath,
            bool keepOpen)
        {
            var drawingPaths = GetMatchingDrawingPaths(sourceFilePath);
            if (drawingPaths.Count == 0)
            {
                return;
            }
            foreach (var sourceDrawingPath in drawingPaths)
            {
                CopyDrawing(assemblyDocument, sourceFilePath, newFilePath, sourceDrawingPath, keepOpen);
            }
        }
        /// <summary>
        /// Copies one drawing file to the new model's path with the drawing's own extension. For
        /// example, new "D:\Out\Bolt2.ipt" with source "Bolt.dwg" gives "D:\Out\Bolt2.dwg". It then
        /// opens the copy, repoints its views at the new model, and saves it.
        /// </summary>
        private static void CopyDrawing(
            AssemblyDocument assemblyDocument,
            string sourceFilePath,
            string newFilePath,
            string sourceDrawingPath,
            bool keepOpen)
        {
            var drawingExtension = Path.GetExtension(sourceDrawingPath);
            var newDrawingPath = Path.ChangeExtension(newFilePath, drawingExtension);
            if (File.Exists(newDrawingPath))
            {
                throw new IOException(
                    "A drawing with the new name already exists: " + Path.GetFileName(newDrawingPath));
            }
            // File.Copy keeps the source's attributes, so a read-only drawing produces a read-only
            // copy. That flag is cleared so the Save below can write.
            File.Copy(sourceDrawingPath, newDrawingPath);
            var copiedDrawingAttributes = File.GetAttributes(newDrawingPath);
            if ((copiedDrawingAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
            {
                File.SetAttributes(
                    newDrawingPath,
                    copiedDrawingAttributes & ~FileAttributes.ReadOnly);
            }
            DrawingDocument drawingDocument = null;
            try
            {
                // The copy is opened visibly; if what opens is not a DrawingDocument, it is left
                // as is and nothing is repointed.
                drawingDocument = assemblyDocument.Parent.Documents.Open(
                    newDrawingPath,
                    true) as DrawingDocument;
                if (drawingDocument is null)
                {
                    return;
                }
                // References are repointed before Update, so the update recalculates the views
                // against the new model.
                ReplaceDrawingReferences(drawingDocument, sourceFilePath, newFilePath);
                drawingDocument.Update();
                drawingDocument.Save();
            }
            finally
            {
                // The drawing is closed without saving only when the caller did not ask to keep it
                // open. The finally also covers the case where repointing or saving threw after
                // the drawing opened.
                if (drawingDocument is not null && !keepOpen)
                {
                    drawingDocument.Close(true);
                }
            }
        }
        private static void AddMatchingDrawingPath(
            List<string> drawingPaths,
            string originalFilePath,
            string extension)
        {
            var drawingPath = Path.ChangeExtension(originalFilePath, extension);
            if (File.Exists(drawingPath))
            {
                drawingPaths.Add(drawingPath);
            }
        }
        /// <summary>
        /// Visits every view on every sheet. A view that does not reference the source model, or
        /// cannot be repointed, is left unchanged.
        /// </summary>
        private static void ReplaceDrawingReferences(
            DrawingDocument drawingDocument,
            string sourceFilePath,
            string newFilePath)
        {
            foreach (Sheet sheet in drawingDocument.Sheets)
            {
                foreach (DrawingView drawingView in sheet.DrawingViews)
                {
                    TryReplaceDrawingViewReference(drawingView, sourceFilePath, newFilePath);
                }
            }
        }
        private static void TryReplaceDrawingViewReference(
            DrawingView drawingView,
            string sourceFilePath,
            string newFilePath)
        {
            try
            {
                var descriptor = drawingView.ReferencedDocumentDescriptor;
                if (descriptor is null)
                {
                    return;
                }
                var documentName = descriptor.FullDocumentName;
                // Only views whose referenced file is exactly the source model are changed; views
                // of other models on the same drawing keep their references.
                if (!string.Equals(
                        documentName,
                        sourceFilePath,
                        StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                // Replacing the reference through the file descriptor switches the view to the new
                // model.
                descriptor.ReferencedFileDescriptor.ReplaceReference(newFilePath);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Accepts only part and assembly extensions, ignoring case. Callers pass extensions with
        /// the leading dot, as Path.GetExtension returns them.
        /// </summary>
        private static bool IsInventorModelExtension(string extension)
        {
            return string.Equals(extension, ".ipt", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(extension, ".iam", StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Counts an add-in as Vault when "Vault" appears, in any case, in its display name or
        /// class id string, and it is currently activated. Enumeration errors give false.
        /// </summary>
        private static bool HasActiveVaultAddIn(Application invApp)
        {
            try
            {
                foreach (ApplicationAddIn addIn in invApp.ApplicationAddIns)
                {
                    var displayName = addIn.DisplayName ?? string.Empty;
                    var idString = addIn.ClassIdString ?? string.Empty;
                    bool isVaultAddIn =
                        displayName.Contains("Vault", StringComparison.OrdinalIgnoreCase) ||
                        idString.Contains("Vault", StringComparison.OrdinalIgnoreCase);
                    if (isVaultAddIn && addIn.Activated)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// Looks only for the two library prefixes; the wider scan in TryGetVaultContext also
        /// accepts a third.
        /// </summary>
        private static bool HasLoadedVaultAssemblies()
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName().Name ?? string.Empty;
                if (assemblyName.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase) ||
                    assemblyName.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Starts a cycle-safe search for a connected Vault connection object inside candidate,
        /// using an empty identity-based visited set.
        /// </summary>
        private static object TryExtractVaultConnection(object candidate)
        {
            return FindVaultConnection(candidate, new HashSet<object>(ReferenceEqualityComparer.Instance));
        }
        /// <summary>
        /// Turns any object that leads to a live connection into a service context. Both services
        /// must be reachable, otherwise null, since scheme listing needs one and number generation
        /// needs the other.
        /// </summary>
        private static VaultServiceContext TryExtractVaultContext(object candidate)
        {
            var connection = FindVaultConnection(candidate, new HashSet<object>(ReferenceEqualityComparer.Instance));
            if (connection is null)
            {
                return null;
            }
            var webServiceManager = GetPropertyValue(connection, "WebServiceManager");
            if (webServiceManager is null)
            {
                return null;
            }
            var documentService = GetPropertyValue(webServiceManager, "DocumentService");
            var numberingService = GetPropertyValue(webServiceManager, "NumberingService");
            if (documentService is null || numberingService is null)
            {
                return null;
            }
            return new VaultServiceContext(documentService, numberingService);
        }
        /// <summary>
        /// Finds a Vault service context in up to three stages, stopping at the first success: the
        /// Vault add-in's Automation object, then a few known static types, then a scan of public
        /// static properties and fields in Vault-related assemblies. It skips all three when
        /// neither an active add-in nor a Vault library is present. Any exception ends the search
        /// with null.
        /// </summary>
        private static VaultServiceContext TryGetVaultContext(Application invApp, Action<string> log = null)
        {
            try
            {
                var hasAddIn = HasActiveVaultAddIn(invApp);
                var hasAssemblies = HasLoadedVaultAssemblies();
                log?.Invoke($"[VaultCtx] HasActiveVaultAddIn={hasAddIn}, HasLoadedVaultAssemblies={hasAssemblies}");
                if (!hasAddIn && !hasAssemblies)
                {
                    return null;
                }
                var addInContext = TryGetVaultContextViaAddIn(invApp, log);
                if (addInContext is not null)
                {
                    log?.Invoke("[VaultCtx] Found context via add-in Automation.");
                    return addInContext;
                }
                log?.Invoke("[VaultCtx] Add-in path failed, trying known static types...");
                var knownCtx = TryGetVaultContextViaKnownTypes(log);
                if (knownCtx is not null)
                {
                    log?.Invoke("[VaultCtx] Found context via known static types.");
                    return knownCtx;
                }
                log?.Invoke("[VaultCtx] Known-types path failed, falling back to full scan...");
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var assemblyName = assembly.GetName().Name ?? string.Empty;
                    if (!assemblyName.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase) &&
                        !assemblyName.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase) &&
                        !assemblyName.StartsWith("Connectivity.", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Types that fail to load are left out instead of aborting the scan of that
                    // assembly.
                    foreach (var type in SafeGetTypes(assembly))
                    {
                        foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Static))
                        {
                            // Indexed static properties cannot be read without arguments, so they
                            // are skipped.
                            if (property.GetIndexParameters().Length != 0)
                            {
                                continue;
                            }
                            var ctx = TryExtractVaultContext(GetStaticPropertyValue(property));
                            if (ctx is not null)
                            {
                                log?.Invoke($"[VaultCtx] Found context via scan: {type.FullName}.{property.Name}");
                                return ctx;
                            }
                        }
                        foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
                        {
                            var ctx = TryExtractVaultContext(GetStaticFieldValue(field));
                            if (ctx is not null)
                            {
                                log?.Invoke($"[VaultCtx] Found context via scan: {type.FullName}.{field.Name}");
                                return ctx;
                            }
                        }
                    }
                }
                log?.Invoke("[VaultCtx] All paths exhausted — no Vault connection found.");
            }
            catch (Exception ex)
            {
                log?.Invoke($"[VaultCtx] Exception: {ex.Message}");
            }
            return null;
        }
        /// <summary>
        /// For each activated add-in matching the Vault name test, it searches the Automation
        /// object itself and then a fixed list of property names on it. It moves on to the next
        /// add-in when Automation is null or nothing leads to a connection.
        /// </summary>
        private static VaultServiceContext TryGetVaultContextViaAddIn(Application invApp, Action<string> log = null)
        {
            try
            {
                foreach (ApplicationAddIn addIn in invApp.ApplicationAddIns)
                {
                    var displayName = addIn.DisplayName ?? string.Empty;
                    var idString = addIn.ClassIdString ?? string.Empty;
                    bool isVaultAddIn =
                        displayName.Contains("Vault", StringComparison.OrdinalIgnoreCase) ||
                        idString.Contains("Vault", StringComparison.OrdinalIgnoreCase);
                    if (!isVaultAddIn || !addIn.Activated)
                    {
                        continue;
                    }
                    log?.Invoke($"[VaultCtx] Found Vault add-in: '{displayName}' ({idString})");
                    object automation = null;
                    // Reading Automation can throw from an add-in that is still loading, and that
                    // is treated the same as null.
                    try { automation = addIn.Automation; } catch { }
                    if (automation is null)
                    {
                        log?.Invoke("[VaultCtx] Automation object is null — add-in not fully initialised?");
                        continue;
                    }
                    log?.Invoke($"[VaultCtx] Automation type: {automation.GetType().FullName}");
                    var ctx = TryExtractVaultContext(automation);
                    if (ctx is not null) return ctx;
                    var knownMembers = new[] { "VaultContext", "Context", "Connection", "ActiveConnection" };
                    foreach (var memberName in knownMembers)
                    {
                        var value = GetPropertyValue(automation, memberName);
                        if (value is null) continue;
                        log?.Invoke($"[VaultCtx] Trying Automation.{memberName} ({value.GetType().FullName})");
                        ctx = TryExtractVaultContext(value);
                        if (ctx is not null) return ctx;
                    }
                    log?.Invoke("[VaultCtx] Could not extract context from add-in Automation.");
                }
            }
            catch (Exception ex)
            {
                log?.Invoke($"[VaultCtx] Exception in add-in path: {ex.Message}");
            }
            return null;
        }
        /// <summary>
        /// Tries a fixed set of type names and static member names in each Vault-related assembly.
        /// For each type found, it tries ActiveConnection, Connection and Current, in that order.
        /// </summary>
        private static VaultServiceContext TryGetVaultContextViaKnownTypes(Action<string> log = null)
        {
            string[] knownTypes = new[]
            {
                "Autodesk.DataManagement.Client.Framework.Vault.VaultContext",
                "Autodesk.DataManagement.Client.Framework.Vault.ConnectionManager",
                "Autodesk.Connectivity.Explorer.Extensibility.VaultContext"
            };
            string[] staticMembers = new[] { "ActiveConnection", "Connection", "Current" };
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var assemblyName = assembly.GetName().Name ?? string.Empty;
                if (!assemblyName.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase) &&
                    !assemblyName.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase) &&
                    !assemblyName.StartsWith("Connectivity.", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                foreach (var typeName in knownTypes)
                {
                    var type = assembly.GetType(typeName);
                    if (type is null) continue;
                    log?.Invoke($"[VaultCtx] Found type '{typeName}' in {assemblyName}");
                    foreach (var memberName in staticMembers)
                    {
                        // GetProperty returns null when the type has no such member, and
                        // GetStaticPropertyValue turns that into null, so absent members just fall
                        // through.
                        var prop = type.GetProperty(memberName, BindingFlags.Public | BindingFlags.Static);
                        var value = GetStaticPropertyValue(prop);
                        var ctx = TryExtractVaultContext(value);
                        if (ctx is not null)
                        {
                            log?.Invoke($"[VaultCtx] Got context from {typeName}.{memberName}");
                            return ctx;
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Calls GetNumberingSchemes("FILE", activated) through reflection and maps each returned
        /// item to a VaultScheme using property names read by reflection. Items without a readable
        /// id are dropped. The result is sorted defaults first, then by name ignoring case.
        /// </summary>
        private static IReadOnlyList<VaultScheme> GetSchemesFromNumberingService(
            object numberingService,
            Action<string> log = null)
        {
            var method = numberingService.GetType()
                .GetMethods()
                .FirstOrDefault(m => m.Name == "GetNumberingSchemes" && m.GetParameters().Length == 2);
            if (method is null)
            {
                log?.Invoke("[VaultSchemes] GetNumberingSchemes(2-param) method not found on NumberingService.");
                return Array.Empty<VaultScheme>();
            }
            var param1Type = method.GetParameters()[1].ParameterType;
            log?.Invoke($"[VaultSchemes] GetNumberingSchemes param[1] type: {param1Type.FullName}");
            object activatedArg = null;
            // The second parameter may be an enum or a string, depending on the method found, so
            // the "Activated" value is built to match its type.
            if (param1Type.IsEnum)
            {
                try
                {
                    activatedArg = Enum.Parse(param1Type, "Activated", ignoreCase: true);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[VaultSchemes] Enum.Parse('Activated') failed: {ex.Message}");
                    // If the enum has no "Activated" member, the enum's zero value is sent
                    // instead.
                    activatedArg = Enum.ToObject(param1Type, 0);
                    log?.Invoke($"[VaultSchemes] Fell back to Enum.ToObject(0) = {activatedArg}");
                }
            }
            else
            {
                activatedArg = "Activated";
            }
            object rawResult;
            try
            {
                rawResult = method.Invoke(numberingService, new object[] { "FILE", activatedArg });
            }
            catch (Exception ex)
            {
                log?.Invoke($"[VaultSchemes] GetNumberingSchemes invoke exception: {ex.InnerException?.Message ?? ex.Message}");
                return Array.Empty<VaultScheme>();
            }
            log?.Invoke($"[VaultSchemes] GetNumberingSchemes returned: {rawResult?.GetType().FullName ?? "null"}");
            // Anything other than an array, including null, is treated as "no schemes".
            if (rawResult is not Array schemeArray)
            {
                log?.Invoke($"[VaultSchemes] Result is not an Array — raw value: {rawResult}");
                return Array.Empty<VaultScheme>();
            }
            log?.Invoke($"[VaultSchemes] Scheme array length: {schemeArray.Length}");
            if (schemeArray.Length == 0)
            {
                return Array.Empty<VaultScheme>();
            }
            var schemes = new List<VaultScheme>();
            foreach (var scheme in schemeArray)
            {
                var schemeId = GetSchemeId(scheme);
                var schemeName = GetPropertyValue(scheme, "Name") as string
                    ?? $"Scheme {schemeId}";
                // A scheme is default when either IsDflt or IsDefault reads as a boolean true; a
                // missing property reads as null and counts as false.
                var isDefault =
                    GetPropertyValue(scheme, "IsDflt") is bool d1 && d1 ||
                    GetPropertyValue(scheme, "IsDefault") is bool d2 && d2;
                log?.Invoke($"[VaultSchemes] Scheme: Id={schemeId}, Name='{schemeName}', IsDflt={isDefault}");
                // GetSchemeId returns -1 when neither id property gives an int or long, so a
                // negative id marks an unreadable scheme.
                if (schemeId < 0)
                {
                    log?.Invoke($"[VaultSchemes] Skipping scheme '{schemeName}' — could not read SchmID");
                    continue;
                }
                schemes.Add(new VaultScheme(schemeId, schemeName, isDefault));
            }
            // Default-first ordering is what lets the FirstOrDefault in
            // ResolveVaultNumberedFilePath prefer a default scheme.
            schemes.Sort((a, b) =>
            {
                if (a.IsDefault != b.IsDefault) return a.IsDefault ? -1 : 1;
                return string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            });
            log?.Invoke($"[VaultSchemes] Returning {schemes.Count} scheme(s).");
            return schemes;
        }
        /// <summary>
        /// Reads SchmID and falls back to Id only when SchmID is absent or null. A value of another
        /// numeric type, such as short, also gives -1.
        /// </summary>
        private static long GetSchemeId(object scheme)
        {
            return (GetPropertyValue(scheme, "SchmID") ?? GetPropertyValue(scheme, "Id")) switch
            {
                long value => value,
                int value => value,
                _ => -1
            };
        }
        /// <summary>
        /// Searches every loaded assembly for an enum with the given full name and parses the name,
        /// case-sensitively. Lookup or parse errors are skipped, and null means it was not found in
        /// any assembly.
        /// </summary>
        private static object ResolveEnumValue(string fullTypeName, string valueName)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    var type = assembly.GetType(fullTypeName);
                    if (type is not null && type.IsEnum)
                    {
                        return Enum.Parse(type, valueName);
                    }
                }
                catch
                {
                }
            }
            return null;
        }
        /// <summary>
        /// Depth-first search through an object graph for a connection object. The match requires
        /// the exact connection type name plus an IsConnected or Connected property equal to true.
        /// The visited set, compared by identity, stops cycles and repeat visits. The search only
        /// enters objects whose type or assembly name looks Vault-related, which keeps it from
        /// wandering through unrelated framework objects.
        /// </summary>
        private static object FindVaultConnection(object candidate, HashSet<object> visited)
        {
            if (candidate is null || !visited.Add(candidate))
            {
                return null;
            }
            var type = candidate.GetType();
            var looksLikeVaultConnection =
                string.Equals(
                    type.FullName,
                    "Autodesk.DataManagement.Client.Framework.Vault.Currency.Connections.Connection",
                    StringComparison.Ordinal) &&
                (GetPropertyValue(candidate, "IsConnected") is true ||
                    GetPropertyValue(candidate, "Connected") is true);
            if (looksLikeVaultConnection)
            {
                return candidate;
            }
            var isVaultType =
                type.FullName?.Contains("Vault", StringComparison.OrdinalIgnoreCase) == true ||
                type.Assembly.GetName().Name?.Contains("Vault", StringComparison.OrdinalIgnoreCase) == true ||
                type.Assembly.GetName().Name?.StartsWith("Autodesk.DataManagement", StringComparison.OrdinalIgnoreCase) == true ||
                type.Assembly.GetName().Name?.StartsWith("Connectivity.", StringComparison.OrdinalIgnoreCase) == true ||
                type.Assembly.GetName().Name?.StartsWith("Autodesk.Connectivity", StringComparison.OrdinalIgnoreCase) == true;
            if (!isVaultType)
            {
                return null;
            }
            // Non-public instance properties are searched too, because the connection can sit
            // behind members that are not public.
            var properties = type.GetProperties(
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (var index = 0; index < properties.Length; index++)
            {
                var property = properties[index];
                if (property.GetIndexParameters().Length != 0)
                {
                    continue;
                }
                var propertyValue = GetPropertyValue(candidate, property.Name);
                // Strings and value types cannot contain a connection, so they are not entered.
                if (propertyValue is null ||
                    propertyValue is string ||
                    propertyValue.GetType().IsValueType)
                {
                    continue;
                }
                var connection = FindVaultConnection(propertyValue, visited);
                if (connection is not null)
                {
                    return connection;
                }
            }
            return null;
        }
        /// <summary>
        /// Returns every type the assembly can load. A partial load gives the types that did load,
        /// with the null slots removed, and any other failure gives an empty array.
        /// </summary>
        private static Type[] SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types
                    .Where(type => type is not null)
                    .Cast<Type>()
                    .ToArray();
            }
            catch
            {
                return Array.Empty<Type>();
            }
        }
        private static object GetStaticPropertyValue(PropertyInfo property)
        {
            if (property is null)
            {
                return null;
            }
            try
            {
                return property.GetValue(null);
            }
            catch
            {
                return null;
            }
        }
        private static object GetStaticFieldValue(FieldInfo field)
        {
            try
            {
                return field.GetValue(null);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Reads a property by name on the target's runtime type, public or not, static or
        /// instance. It returns null for a null target, a missing property, a getter that throws,
        /// or an ambiguous name.
        /// </summary>
        private static object GetPropertyValue(object target, string propertyName)
        {
            if (target is null)
            {
                return null;
            }
            try
            {
                return target.GetType()
                    .GetProperty(
                        propertyName,
                        BindingFlags.Public |
                        BindingFlags.NonPublic |
                        BindingFlags.Instance |
                        BindingFlags.Static)
                    ?.GetValue(target);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Calls a method by name. It first looks for an exact signature built from the arguments'
        /// runtime types, where a null argument counts as object. Failing that, it takes the first
        /// method with the same name and argument count. Any failure gives null.
        /// </summary>
        private static object InvokeMethod(object target, string methodName, object[] parameters)
        {
            try
            {
                var method = target.GetType().GetMethod(
                    methodName,
                    parameters.Select(p => p?.GetType() ?? typeof(object)).ToArray());
                if (method is not null)
                {
                    return method.Invoke(target, parameters);
                }
                method = target.GetType().GetMethods()
                    .FirstOrDefault(m =>
                        m.Name == methodName &&
                        m.GetParameters().Length == parameters.Length);
                return method?.Invoke(target, parameters);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Gives the folder if it exists, otherwise the user's Documents folder, so dialogs always
        /// open somewhere valid.
        /// </summary>
        private static string GetExistingFolderOrDocuments(string folder)
        {
            if (!string.IsNullOrWhiteSpace(folder) && Directory.Exists(folder))
            {
                return folder;
            }
            return Environment.GetFolderPath(
                Environment.SpecialFolder.MyDocuments);
        }
        /// <summary>
        /// Compares objects by identity only and hashes them with RuntimeHelpers.GetHashCode,
        /// ignoring any overridden Equals or GetHashCode. This lets the visited set in
        /// FindVaultConnection track each distinct object. Being nested, this class is the one the
        /// code above resolves when it names ReferenceEqualityComparer.
        /// </summary>
        private sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceEqualityComparer Instance = new();
            public new bool Equals(object x, object y)
            {
                return ReferenceEquals(x, y);
            }
            public int GetHashCode(object obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
