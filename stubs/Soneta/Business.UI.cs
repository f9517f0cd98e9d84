// A stand-in for the host framework's Soneta.Business.UI: what an action returns and how it shows.
namespace Soneta.Business.UI
{
    public class NamedStream
    {
        public NamedStream(string fileName, byte[] content)
        {
            FileName = fileName;
            Content = content;
        }

        public string FileName { get; }
        public byte[] Content { get; }
        public string DialogCaptionHtml { get; set; }
    }

    public enum ActionIcon
    {
        Excel
    }

    public enum ActionMode
    {
        Progress
    }
}
