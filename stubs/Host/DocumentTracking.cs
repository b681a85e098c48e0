// Stand-in of the host program's document tracking API: what a document retriever is asked and answers.
namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public class ApplicationInfo
    {
        public string ProcessName { get; set; }
        public string WindowTitle { get; set; }
        public int? ProcessId { get; set; }
        public nint WindowHandle { get; set; }
        public int? ProductMajorPart { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentGroupName { get; set; }
        public string DocumentName { get; set; }
        public string DocumentType { get; set; }
    }

    public static class DocumentType
    {
        public const string File = "File";
    }

    public enum DocumentCacheOption
    {
        None,
        CacheByWindow
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }
        public int CallOrder { get; set; }
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    /// <summary>A retriever that reads a window's document through UI Automation.</summary>
    public interface IAutomationDocumentRetreiver
    {
        bool TestRules(IntPtr windowHandle);
        ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking.DocumentInfo GetDocumentFromProcess(IntPtr windowHandle);
    }
}
