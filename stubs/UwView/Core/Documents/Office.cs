/*
 * Stand-in for the maker's shared library (UwView.Core.Documents): tells Office and PDF documents
 * apart from other files, refuses the ones that cannot be read, and extracts their text.
 */
namespace UwView.Core.Documents;

public enum OfficeKind
{
    None,
    Word,
    Excel,
    Pdf,
}

public enum OfficeReject
{
    None,
    Office,
    Doc,
    Xls,
    Ole,
}

/// <summary>What Probe found: a readable document of a kind, or why the file is refused.</summary>
public sealed record OfficeProbe(bool IsDocument, OfficeKind Kind, OfficeReject Reject);

public static class OfficeDocumentFile
{
    public static OfficeProbe Probe(string path) => new(false, OfficeKind.None, OfficeReject.None);

    public static string RejectText(OfficeReject reject, string fileName, bool japanese)
        => throw new NotImplementedException("issue 5");
}

/// <summary>A document that looks like Office but cannot be read; the CLI reports it as exit 2.</summary>
public sealed class OfficeRejectedException : NotSupportedException
{
    public OfficeRejectedException(string japanese, string english) : base(japanese)
    {
        English = english;
    }

    public string English { get; }
}

public static class OfficeText
{
    /// <summary>The document's text as UTF-8.</summary>
    public static Stream OpenStream(string source, OfficeKind kind, bool raw)
        => throw new NotImplementedException("issue 5");
}
