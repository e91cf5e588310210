// Stand-in for the back end's CYVITIX.Service.Base.Exceptions package (no registry serves it).
namespace CYVITIX.Service.Base.Exceptions;

/// <summary>A document write that the store refused; Document is what was being written.</summary>
public abstract class DocumentException(object? document, string message) : Exception(message)
{
    public object? Document { get; } = document;
}

public class DocumentConflictException(object? document, string message) : DocumentException(document, message);

public class DocumentCreationException(object? document, string message) : DocumentException(document, message);

public class DocumentDeleteException(object? document, string message) : DocumentException(document, message);

public class DocumentUpdateException(object? document, string message) : DocumentException(document, message);
