using Inventor;
using System;

namespace PropertyTools.Modules;

/// <summary>
/// Arguments for document-saving events.
/// </summary>
public sealed class DocumentSavingEventArgs : EventArgs
{
    /// <summary>
    /// The document being saved, fixed at construction and never replaced.
    /// </summary>
    public Document Document { get; }

    internal DocumentSavingEventArgs(Document document)
    {
        Document = document;
    }
}
