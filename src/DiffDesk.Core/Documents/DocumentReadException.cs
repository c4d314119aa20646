/*
 * Exception type for failures while reading a document.
 */
using System;

namespace DiffDesk.Core.Documents;

public sealed class DocumentReadException : Exception
{
    public DocumentReadException(string message) : base(message) { }
}
