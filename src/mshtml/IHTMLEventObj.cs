using System.Runtime.InteropServices;

namespace mshtml
{
    /// <summary>
    /// The event object that the document hands to its event handlers. No member is read here, so
    /// none is declared.
    /// </summary>
    [ComImport]
    [Guid("3050F32D-98B5-11CF-BB82-00AA00BDCE0B")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    [TypeIdentifier]
    public interface IHTMLEventObj
    {
    }
}
